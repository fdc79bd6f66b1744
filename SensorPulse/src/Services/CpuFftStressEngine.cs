/*
 * Runs a blocking multi-threaded CPU load until the token is cancelled. Each worker repeatedly
 * transforms a fixed-size complex array with an iterative radix-2 FFT, or calls
 * NativeToolsInterop.RunFftStress when NativeToolsInterop.IsAvailable is true. Workers add
 * finished passes to one shared counter with Interlocked and report the new total. The calling
 * thread also reports about every 200 ms, and once more after joining the workers, so the callback
 * can run on several threads at once.
 */
using System;
using System.Diagnostics;
using System.Threading;
using SensorPulse.Helpers;

namespace SensorPulse.Services
{
    /// <summary>
    /// CPU stress load built on repeated FFT passes; uses the native helper when available, otherwise a managed FFT.
    /// </summary>
    public static class CpuFftStressEngine
    {
        public const int SmallFftSize = 1024;
        public const int LargeFftSize = 8192;

        /// <summary>
        /// A reference type, so every worker lambda shares the one Value field and can pass it by
        /// ref to Interlocked.
        /// </summary>
        private sealed class PassCounter
        {
            public long Value;
        }

        /// <summary>
        /// Any fftSize of 8192 or more selects 8192 and anything smaller selects 1024, so 4096 runs
        /// as 1024; both sizes are powers of two, as FftInPlace needs.
        /// </summary>
        public static void Run(int fftSize, CancellationToken token, Action<long> onPassesReported)
        {
            int size = fftSize >= LargeFftSize ? LargeFftSize : SmallFftSize;
            // Leaves one core free: 8 logical processors give 7 workers, while a single processor
            // still gets 1.
            int workers = System.Math.Max(1, Environment.ProcessorCount - 1);
            var threads = new Thread[workers];
            var passCounter = new PassCounter();
            var sw = Stopwatch.StartNew();

            for (int w = 0; w < workers; w++)
            {
                // Copying the loop variable gives each lambda its own index, which seeds that
                // worker's data.
                int index = w;
                threads[w] = new Thread(() => RunWorker(size, token, passCounter, onPassesReported, index))
                {
                    IsBackground = true,
                    Priority = ThreadPriority.BelowNormal,
                    Name = "SensorPulse.CpuFftStress"
                };
                threads[w].Start();
            }

            try
            {
                // Polls every 50 ms, so reports land roughly every 200 to 250 ms.
                while (!token.IsCancellationRequested)
                {
                    if (sw.ElapsedMilliseconds >= 200)
                    {
                        ReportPasses(passCounter, onPassesReported);
                        sw.Restart();
                    }
                    Thread.Sleep(50);
                }
            }
            finally
            {
                // Each live worker gets up to 3 seconds to stop; one still running stays a
                // background thread, and the final report carries whatever the counter holds then.
                JoinWorkers(threads);
                ReportPasses(passCounter, onPassesReported);
            }
        }

        private static void ReportPasses(PassCounter passCounter, Action<long> onPassesReported)
        {
            long total = Interlocked.Read(ref passCounter.Value);
            if (onPassesReported != null)
            {
                onPassesReported(total);
            }
        }

        private static void JoinWorkers(Thread[] threads)
        {
            for (int i = 0; i < threads.Length; i++)
            {
                if (threads[i] != null && threads[i].IsAlive)
                {
                    try { threads[i].Join(3000); } catch { }
                }
            }
        }

        private static void RunWorker(int size, CancellationToken token, PassCounter passCounter, Action<long> onPassesReported, int workerIndex)
        {
            if (NativeToolsInterop.IsAvailable)
            {
                while (!token.IsCancellationRequested)
                {
                    long passes = NativeToolsInterop.RunFftStress(size, token);
                    if (token.IsCancellationRequested) break;
                    if (passes > 0)
                    {
                        AddPasses(passCounter, passes, onPassesReported);
                    }
                }

                return;
            }

            var re = new double[size];
            var im = new double[size];
            // Seed 17 plus the worker index gives each worker different but repeatable inputs in
            // the range -0.5 to 0.5.
            var rng = new Random(17 + workerIndex);
            for (int i = 0; i < size; i++)
            {
                re[i] = rng.NextDouble() - 0.5;
                im[i] = rng.NextDouble() - 0.5;
            }

            long localPasses = 0;
            while (!token.IsCancellationRequested)
            {
                FftInPlace(re, im);
                TouchMemory(re, im);
                localPasses++;
                // The shared counter is updated once per 64 passes, so up to 63 finished passes
                // per worker go uncounted when cancellation ends the loop.
                if ((localPasses & 63) == 0)
                {
                    AddPasses(passCounter, 64, onPassesReported);
                }
            }
        }

        private static void AddPasses(PassCounter passCounter, long delta, Action<long> onPassesReported)
        {
            long total = Interlocked.Add(ref passCounter.Value, delta);
            if (onPassesReported != null)
            {
                onPassesReported(total);
            }
        }

        private static void TouchMemory(double[] re, double[] im)
        {
            double acc = 0;
            // Samples every 16th element, e.g. 64 reads for a 1024-element array.
            for (int i = 0; i < re.Length; i += 16)
            {
                acc += System.Math.Sin(re[i] * 1.37 + im[i] * 0.91);
            }

            if (acc > 1000000) re[0] = 0;
        }

        private static void FftInPlace(double[] re, double[] im)
        {
            int n = re.Length;
            // 1024 gives 10 bits and 8192 gives 13; n must be a power of two for the stages to
            // cover the whole array.
            int bits = (int)System.Math.Round(System.Math.Log(n, 2));
            BitReversePermute(re, im, bits);

            for (int len = 2; len <= n; len <<= 1)
            {
                // At len 2 the angle is -π, so the second input is simply negated; each inner step
                // multiplies cur by w to reach the next root.
                double ang = -2 * System.Math.PI / len;
                double wre = System.Math.Cos(ang);
                double wim = System.Math.Sin(ang);

                for (int i = 0; i < n; i += len)
                {
                    double curRe = 1;
                    double curIm = 0;
                    int half = len >> 1;
                    for (int j = 0; j < half; j++)
                    {
                        int u = i + j;
                        int v = i + j + half;
                        double uRe = re[u];
                        double uIm = im[u];
                        double vRe = re[v] * curRe - im[v] * curIm;
                        double vIm = re[v] * curIm + im[v] * curRe;

                        re[u] = uRe + vRe;
                        im[u] = uIm + vIm;
                        re[v] = uRe - vRe;
                        im[v] = uIm - vIm;

                        double nextRe = curRe * wre - curIm * wim;
                        curIm = curRe * wim + curIm * wre;
                        curRe = nextRe;
                    }
                }
            }
        }

        private static void BitReversePermute(double[] re, double[] im, int bits)
        {
            int n = re.Length;
            for (int i = 0; i < n; i++)
            {
                int j = ReverseBits(i, bits);
                // Swapping only when j > i exchanges each pair once; swapping on both visits would
                // restore the original order.
                if (j > i)
                {
                    double t = re[i];
                    re[i] = re[j];
                    re[j] = t;
                    t = im[i];
                    im[i] = im[j];
                    im[j] = t;
                }
            }
        }

        private static int ReverseBits(int value, int bits)
        {
            int result = 0;
            for (int i = 0; i < bits; i++)
            {
                // Shifts the low bit of value into result; for value 1 with 3 bits, result goes 1,
                // 2, 4, so 001 becomes 100.
                result = (result << 1) | (value & 1);
                value >>= 1;
            }
            return result;
        }
    }
}
