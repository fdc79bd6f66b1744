/*
 * Copies the application zip that the setup carries as a manifest resource to a file, chunk by
 * chunk, reporting progress and honouring cancellation. Callers get the target path back once both
 * streams are closed.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SensorPulse.Setup.Services
{
    /// <summary>
    /// The application package that the build embeds into the setup as SensorPulse.Payload.zip.
    /// </summary>
    internal sealed class EmbeddedPackageSource : IPackageSource
    {
        /// <summary>
        /// Serves as both the FileStream buffer size and the size of each copy chunk.
        /// </summary>
        private const int CopyBufferSize = 81920;

        public string DisplayName => InstallPackageInfo.EmbeddedPackageLabel;

        /// <summary>
        /// Copies the embedded zip to targetZipPath, overwriting it, and reports the copied share
        /// as 0..1; 1 is reported at the end.
        /// </summary>
        public async Task<string> PreparePackageAsync(
            string targetZipPath,
            IProgress<double> progress,
            CancellationToken cancellationToken)
        {
            var assembly = typeof(EmbeddedPackageSource).Assembly;
            // Matches by case-insensitive suffix, so any prefix before the file name is accepted;
            // the first match wins, and no match throws FileNotFoundException.
            var resourceName = assembly.GetManifestResourceNames()
                .FirstOrDefault(name => name.EndsWith(InstallPackageInfo.PayloadFileName, StringComparison.OrdinalIgnoreCase))
                ?? throw new FileNotFoundException(
                    "The setup does not contain the application package.",
                    InstallPackageInfo.PayloadFileName);

            // The target's folder is created first; FileMode.Create then replaces an existing zip.
            Directory.CreateDirectory(Path.GetDirectoryName(targetZipPath));
            using (var source = assembly.GetManifestResourceStream(resourceName))
            using (var target = new FileStream(targetZipPath, FileMode.Create, FileAccess.Write, FileShare.None, CopyBufferSize, true))
            {
                var buffer = new byte[CopyBufferSize];
                long copied = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
                    copied += read;
                    // Share of bytes copied so far: 81920 bytes of a 409600-byte resource reports
                    // 0.2.
                    progress?.Report((double)copied / source.Length);
                }
            }

            // Sent even for an empty resource, where the loop reports nothing.
            progress?.Report(1d);
            return targetZipPath;
        }
    }
}
