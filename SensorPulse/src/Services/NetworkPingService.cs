/*
 * Sends up to 20 echo requests to one host, one at a time with a 250 ms gap. It folds the replies
 * into a PingResult with counts and minimum, maximum and mean round-trip times in milliseconds,
 * and the first exception ends the run with its message in Error.
 */
using System.Net.NetworkInformation;

namespace SensorPulse.Services
{
    public sealed class NetworkPingService
    {
        public sealed class PingResult
        {
            public string Host { get; set; }
            public int Sent { get; set; }
            public int Received { get; set; }
            public long MinMs { get; set; }
            public long MaxMs { get; set; }
            public long AverageMs { get; set; }
            public string Error { get; set; }
            /// <summary>
            /// An error message makes Success false even when some replies arrived.
            /// </summary>
            public bool Success => string.IsNullOrEmpty(Error) && Received > 0;
        }

        public async System.Threading.Tasks.Task<PingResult> PingAsync(string host, int count, System.Threading.CancellationToken cancellationToken)
        {
            // A null or blank host yields "Host required" before any ping is sent.
            var result = new PingResult { Host = host?.Trim() ?? string.Empty };
            if (string.IsNullOrWhiteSpace(result.Host))
            {
                result.Error = "Host required";
                return result;
            }

            // Clamps count to 1..20, so 0 becomes 1 and 50 becomes 20.
            count = System.Math.Max(1, System.Math.Min(20, count));

            long totalMs = 0;
            // Starting at long.MaxValue lets the first reply's time replace min.
            long min = long.MaxValue;
            long max = 0;

            using (var ping = new Ping())
            {
                for (int i = 0; i < count; i++)
                {
                    // Cancellation surfaces as an OperationCanceledException here or from
                    // Task.Delay, not as a PingResult.
                    cancellationToken.ThrowIfCancellationRequested();
                    result.Sent++;
                    try
                    {
                        PingReply reply = await ping.SendPingAsync(result.Host, 4000).ConfigureAwait(false);
                        // A reply whose status is not Success counts as sent but not received.
                        if (reply != null && reply.Status == IPStatus.Success)
                        {
                            result.Received++;
                            long t = reply.RoundtripTime;
                            totalMs += t;
                            if (t < min) min = t;
                            if (t > max) max = t;
                        }
                    }
                    catch (System.Exception ex)
                    {
                        result.Error = ex.Message;
                        break;
                    }

                    if (i + 1 < count)
                    {
                        await System.Threading.Tasks.Task.Delay(250, cancellationToken).ConfigureAwait(false);
                    }
                }
            }

            if (result.Received > 0)
            {
                result.MinMs = min;
                result.MaxMs = max;
                // Integer division truncates, so 10 and 11 ms average to 10.
                result.AverageMs = totalMs / result.Received;
            }
            else if (string.IsNullOrEmpty(result.Error))
            {
                result.Error = "No reply";
            }

            return result;
        }
    }
}
