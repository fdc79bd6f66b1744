/*
 * Browses drives and folders, builds zip archives from chosen files and folders, and extracts zip
 * archives into a folder. CreateZipArchive turns the sources into source-path and entry-name pairs
 * through CollectFiles, then calls NativeZipInterop first and runs the System.IO.Compression
 * writer only when that call returns false. ExtractZipArchive follows the same order. Both report
 * ArchiveCompressionProgress as items done out of a total and check the cancellation token between
 * items. Folder paths go through NormalizeDirectory so they are absolute and end with a separator,
 * which the extraction bounds check relies on.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using SensorPulse.Helpers;
using SensorPulse.Models;

namespace SensorPulse.Services
{
    internal sealed class ArchiveCompressionService
    {
        /// <summary>
        /// Returns the roots of ready drives, each ending in a separator. Any exception from drive
        /// enumeration is swallowed. When nothing was collected, the user profile folder is
        /// returned instead, so the list always has at least one item.
        /// </summary>
        public IReadOnlyList<string> GetRootDrives()
        {
            List<string> drives = new List<string>();
            try
            {
                foreach (DriveInfo drive in DriveInfo.GetDrives())
                {
                    if (drive.IsReady)
                        drives.Add(NormalizeDirectory(drive.RootDirectory.FullName));
                }
            }
            catch
            {
            }

            if (drives.Count == 0)
                drives.Add(NormalizeDirectory(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)));

            return drives;
        }

        /// <summary>
        /// Lists the direct children of a folder. A blank or missing path, or a failure while
        /// enumerating, gives an empty list. A single child whose info cannot be read is skipped
        /// rather than failing the whole listing.
        /// </summary>
        public IReadOnlyList<CompressionBrowserEntry> ListDirectory(string path)
        {
            string normalizedPath = NormalizeDirectory(path);
            if (!Directory.Exists(normalizedPath))
                return Array.Empty<CompressionBrowserEntry>();

            List<CompressionBrowserEntry> entries = new List<CompressionBrowserEntry>();
            try
            {
                foreach (string directory in Directory.EnumerateDirectories(normalizedPath))
                {
                    try
                    {
                        DirectoryInfo info = new DirectoryInfo(directory);
                        entries.Add(new CompressionBrowserEntry
                        {
                            Name = info.Name,
                            FullPath = info.FullName,
                            IsDirectory = true,
                            ModifiedUtc = info.LastWriteTimeUtc
                        });
                    }
                    catch
                    {
                    }
                }

                // Only file entries get SizeBytes; directory entries leave it at its default.
                foreach (string file in Directory.EnumerateFiles(normalizedPath))
                {
                    try
                    {
                        FileInfo info = new FileInfo(file);
                        entries.Add(new CompressionBrowserEntry
                        {
                            Name = info.Name,
                            FullPath = info.FullName,
                            IsDirectory = false,
                            SizeBytes = info.Length,
                            ModifiedUtc = info.LastWriteTimeUtc
                        });
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
                return Array.Empty<CompressionBrowserEntry>();
            }

            // Sorting descending on the bool puts directories (true) before files, and each group
            // is then sorted by name, ignoring case in the current culture.
            return entries
                .OrderByDescending(entry => entry.IsDirectory)
                .ThenBy(entry => entry.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        public void CreateZipArchive(
            string archivePath,
            IReadOnlyList<string> sourcePaths,
            System.IO.Compression.CompressionLevel level,
            IProgress<ArchiveCompressionProgress>? progress,
            CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(archivePath))
                throw new ArgumentException("Archive path is required.", nameof(archivePath));
            if (sourcePaths == null || sourcePaths.Count == 0)
                throw new ArgumentException("At least one source path is required.", nameof(sourcePaths));

            List<ArchiveFileItem> items = CollectFiles(sourcePaths);
            string fullArchivePath = Path.GetFullPath(archivePath);
            // Drops the archive file itself from the inputs, comparing full paths and ignoring
            // case, so writing C:\data\out.zip from source C:\data does not pack an existing
            // out.zip into the new one.
            items.RemoveAll(item => string.Equals(Path.GetFullPath(item.SourcePath), fullArchivePath, StringComparison.OrdinalIgnoreCase));
            if (items.Count == 0)
                throw new InvalidOperationException("No files were found for the archive.");

            string? archiveDirectory = Path.GetDirectoryName(archivePath);
            if (!string.IsNullOrWhiteSpace(archiveDirectory))
                Directory.CreateDirectory(archiveDirectory);

            // The old archive is removed before either writer runs, because the managed writer
            // opens with FileMode.CreateNew, which fails when the file exists.
            if (File.Exists(archivePath))
                File.Delete(archivePath);

            if (NativeZipInterop.TryCreateZipArchive(archivePath, items, level, cancellationToken, progress))
                return;

            // A failed or cancelled native run can leave a partial archive, which CreateNew below
            // would trip over; a cancelled run ends here instead of starting over managed.
            if (File.Exists(archivePath))
                File.Delete(archivePath);
            cancellationToken.ThrowIfCancellationRequested();

            CreateZipArchiveManaged(archivePath, items, level, progress, cancellationToken);
        }

        public void ExtractZipArchive(
            string archivePath,
            string destinationDirectory,
            IProgress<ArchiveCompressionProgress>? progress,
            CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(archivePath) || !File.Exists(archivePath))
                throw new FileNotFoundException("Archive file was not found.", archivePath);

            string destination = NormalizeDirectory(destinationDirectory);
            Directory.CreateDirectory(destination);

            // A true result ends the call; only a false result leads to the managed extraction
            // below.
            if (NativeZipInterop.TryExtractZipArchive(archivePath, destination, cancellationToken, progress))
                return;

            cancellationToken.ThrowIfCancellationRequested();
            ExtractZipArchiveManaged(archivePath, destination, progress, cancellationToken);
        }

        private static void CreateZipArchiveManaged(
            string archivePath,
            IReadOnlyList<ArchiveFileItem> files,
            System.IO.Compression.CompressionLevel level,
            IProgress<ArchiveCompressionProgress>? progress,
            CancellationToken cancellationToken)
        {
            // processed counts entries written, and TotalItems is files.Count, so the last report
            // is count of count, e.g. 3/3.
            int processed = 0;
            using (FileStream fileStream = new FileStream(archivePath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (System.IO.Compression.ZipArchive archive = new System.IO.Compression.ZipArchive(fileStream, System.IO.Compression.ZipArchiveMode.Create))
            {
                foreach (ArchiveFileItem item in files)
                {
                    // Cancellation is checked between entries, so a file that is already being
                    // compressed is finished first.
                    cancellationToken.ThrowIfCancellationRequested();
                    archive.CreateEntryFromFile(item.SourcePath, item.EntryName, level);
                    processed++;
                    progress?.Report(new ArchiveCompressionProgress(processed, files.Count, item.EntryName));
                }
            }
        }

        private static void ExtractZipArchiveManaged(
            string archivePath,
            string destination,
            IProgress<ArchiveCompressionProgress>? progress,
            CancellationToken cancellationToken)
        {
            using (System.IO.Compression.ZipArchive archive = System.IO.Compression.ZipFile.OpenRead(archivePath))
            {
                // Entries with an empty Name are folder entries whose FullName ends in '/'. They
                // are skipped below and left out of this total, so the progress total matches the
                // files actually written.
                int totalEntries = archive.Entries.Count(entry => !string.IsNullOrEmpty(entry.Name));
                int processed = 0;

                foreach (System.IO.Compression.ZipArchiveEntry entry in archive.Entries)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (string.IsNullOrEmpty(entry.Name))
                        continue;

                    // The combined path is resolved, then must start with destination, which ends
                    // in a separator. Entries such as "../x.txt" are rejected this way. With
                    // destination C:\out\, an entry that resolves to C:\out2\x does not match
                    // because of the trailing separator. The exception stops extraction, and files
                    // already written stay in place.
                    string destinationPath = Path.GetFullPath(Path.Combine(destination, entry.FullName));
                    if (!destinationPath.StartsWith(destination, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("Archive entry path is outside the destination folder.");

                    // Parent folders are created for each entry because an archive need not
                    // contain entries for its folders.
                    string? parent = Path.GetDirectoryName(destinationPath);
                    if (!string.IsNullOrWhiteSpace(parent))
                        Directory.CreateDirectory(parent);

                    // overwrite: true replaces any file already at the entry's path.
                    entry.ExtractToFile(destinationPath, overwrite: true);
                    processed++;
                    progress?.Report(new ArchiveCompressionProgress(processed, totalEntries, entry.FullName));
                }
            }
        }

        /// <summary>
        /// A folder source contributes every file below it, with the folder's own name as the top
        /// entry folder. A file source goes in at the archive root under its file name. Blank and
        /// nonexistent paths are skipped. Entry names are deduplicated ignoring case, so with
        /// sources C:\a\report.txt and D:\b\report.txt only the first becomes an entry.
        /// </summary>
        private static List<ArchiveFileItem> CollectFiles(IReadOnlyList<string> sourcePaths)
        {
            List<ArchiveFileItem> items = new List<ArchiveFileItem>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Distinct removes only paths spelled the same way, ignoring case. Other duplicates
            // are dropped later only if they produce the same entry names.
            foreach (string sourcePath in sourcePaths.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (string.IsNullOrWhiteSpace(sourcePath))
                    continue;

                if (Directory.Exists(sourcePath))
                {
                    string baseName = new DirectoryInfo(sourcePath).Name;
                    AddDirectoryFiles(sourcePath, baseName, items, seen);
                    continue;
                }

                if (File.Exists(sourcePath))
                {
                    string entryName = Path.GetFileName(sourcePath);
                    AddFile(sourcePath, entryName, items, seen);
                }
            }

            return items;
        }

        /// <summary>
        /// Walks depth first and adds a folder's files before descending into its subfolders. For
        /// example, prefix "data" yields "data/a.txt" and then "data/sub/b.txt". A folder with no
        /// files produces no entry. Enumeration exceptions are not caught here, so they end the
        /// whole collection.
        /// </summary>
        private static void AddDirectoryFiles(string directoryPath, string entryPrefix, ICollection<ArchiveFileItem> files, ISet<string> seen)
        {
            foreach (string file in Directory.EnumerateFiles(directoryPath))
            {
                string entryName = entryPrefix + "/" + Path.GetFileName(file);
                // Entry names use '/' separators regardless of the platform separator.
                AddFile(file, entryName.Replace('\\', '/'), files, seen);
            }

            foreach (string child in Directory.EnumerateDirectories(directoryPath))
            {
                string childName = Path.GetFileName(child);
                AddDirectoryFiles(child, entryPrefix + "/" + childName, files, seen);
            }
        }

        /// <summary>
        /// seen holds the entry names already taken. The first source to claim a name wins, and
        /// later ones are dropped without notice.
        /// </summary>
        private static void AddFile(string sourcePath, string entryName, ICollection<ArchiveFileItem> files, ISet<string> seen)
        {
            if (!seen.Add(entryName))
                return;

            files.Add(new ArchiveFileItem(sourcePath, entryName));
        }

        /// <summary>
        /// Returns an absolute path ending in the platform separator, or an empty string for blank
        /// input. For example, " C:\temp " becomes "C:\temp\". ListDirectory treats the empty
        /// result as a missing folder.
        /// </summary>
        private static string NormalizeDirectory(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return string.Empty;

            string normalized = Path.GetFullPath(path.Trim());
            if (!normalized.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                normalized += Path.DirectorySeparatorChar;
            return normalized;
        }

        /// <summary>
        /// Pairs a file on disk with the name it gets inside the archive. Both archive writers
        /// receive lists of these.
        /// </summary>
        internal sealed class ArchiveFileItem
        {
            public ArchiveFileItem(string sourcePath, string entryName)
            {
                SourcePath = sourcePath;
                EntryName = entryName;
            }

            public string SourcePath { get; }

            public string EntryName { get; }
        }
    }

    /// <summary>
    /// Immutable snapshot of one progress step; a null current item is stored as an empty string.
    /// </summary>
    internal sealed class ArchiveCompressionProgress
    {
        public ArchiveCompressionProgress(int processedItems, int totalItems, string currentItem)
        {
            ProcessedItems = processedItems;
            TotalItems = totalItems;
            CurrentItem = currentItem ?? string.Empty;
        }

        public int ProcessedItems { get; }

        public int TotalItems { get; }

        public string CurrentItem { get; }
    }
}
