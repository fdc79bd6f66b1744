/*
 * Checks a remote JSON release manifest for a newer application version in one of two ways. The
 * scheduled path produces a tray notification at most once per 24 hours and skips a dismissed
 * version, and the explicit check returns a status result. Both strip any pre-release suffix and
 * compare versions as System.Version values. The last check time and the dismissed version are
 * stored as database settings. Fetch and parse failures end as null or a Failed result instead of
 * an exception.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using SensorPulse.Helpers;

namespace SensorPulse.Services;

public static class ReleaseCheckService
{
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(24);
    private const string SettingLastCheckUtc = "ReleaseCheck.LastCheckUtc";
    private const string SettingDismissedVersion = "ReleaseCheck.DismissedVersion";

    public static async Task<TrayNotificationRequest[]> CollectNotificationsAsync(DatabaseService database)
    {
        // A missing database or screenshot mode yields an empty array without any network request.
        if (database == null || ScreenshotMode.IsActive)
            return Array.Empty<TrayNotificationRequest>();

        // The scheduled path is neither forced nor ignores dismissals, so it yields at most one
        // notification, and only when the interval has passed.
        var update = await TryGetUpdateNotificationAsync(database, forceCheck: false, ignoreDismissed: false).ConfigureAwait(false);
        return update != null ? new[] { update } : Array.Empty<TrayNotificationRequest>();
    }

    public static async Task<UpdateCheckResult> CheckForUpdateAsync(DatabaseService database, bool forceCheck = true)
    {
        if (database == null)
            return UpdateCheckResult.Failed();

        // Fetches on every call. The check time is recorded only after both versions parse, so a
        // failed fetch leaves the stored time unchanged.
        var info = await TryFetchLatestReleaseAsync().ConfigureAwait(false);
        if (info == null || string.IsNullOrWhiteSpace(info.Version))
            return UpdateCheckResult.Failed();

        if (!TryParseVersion(info.Version, out var latest) || !TryParseVersion(AppPaths.ApplicationVersion, out var current))
            return UpdateCheckResult.Failed();

        database.SetSetting(SettingLastCheckUtc, DateTime.UtcNow.ToString("o"));

        // Equal versions count as up to date. For example, "1.10.0" is newer than "1.9.0" because
        // Version compares components numerically.
        if (latest <= current)
            return UpdateCheckResult.UpToDate(AppPaths.ApplicationVersion);

        return UpdateCheckResult.Available(info.Version.Trim(), ResolveDownloadPageUrl(info));
    }

    private static async Task<TrayNotificationRequest> TryGetUpdateNotificationAsync(
        DatabaseService database,
        bool forceCheck,
        bool ignoreDismissed)
    {
        if (!forceCheck && !ShouldCheckNow(database))
            return null;

        // The check time is stored before the fetch, so a failed request still delays the next
        // scheduled attempt by 24 hours.
        if (forceCheck || ShouldCheckNow(database))
            database.SetSetting(SettingLastCheckUtc, DateTime.UtcNow.ToString("o"));

        var info = await TryFetchLatestReleaseAsync().ConfigureAwait(false);
        if (info == null || string.IsNullOrWhiteSpace(info.Version))
            return null;

        if (!TryParseVersion(info.Version, out var latest) || !TryParseVersion(AppPaths.ApplicationVersion, out var current))
            return null;

        if (latest <= current)
            return null;

        var dismissed = database.GetSetting(SettingDismissedVersion, null);
        // Dismissal matches the trimmed manifest version case-insensitively, so a release with a
        // different version string notifies again.
        if (!ignoreDismissed && string.Equals(dismissed, info.Version.Trim(), StringComparison.OrdinalIgnoreCase))
            return null;

        var downloadUrl = ResolveDownloadPageUrl(info);

        // DismissVersion carries the same trimmed string that the dismissal check compares
        // against.
        return new TrayNotificationRequest
        {
            Title = Loc.Format("Tray.Update.Title", info.Version.Trim()),
            Body = Loc.Get("Tray.Update.Body"),
            Icon = TrayNotificationIcon.Info,
            OpenUrl = downloadUrl,
            DismissVersion = info.Version.Trim()
        };
    }

    private static string ResolveDownloadPageUrl(LatestReleaseInfo info)
    {
        // Preference order: the release notes link, then the download link only if it contains
        // "download.html", then a fixed fallback page.
        if (!string.IsNullOrWhiteSpace(info.ReleaseNotesUrl))
            return info.ReleaseNotesUrl.Trim();

        if (!string.IsNullOrWhiteSpace(info.DownloadUrl)
            && info.DownloadUrl.IndexOf("download.html", StringComparison.OrdinalIgnoreCase) >= 0)
            return info.DownloadUrl.Trim();

        return "https://updates.example/download.html";
    }

    public static void DismissUpdateVersion(DatabaseService database, string version)
    {
        if (database == null || string.IsNullOrWhiteSpace(version))
            return;

        database.SetSetting(SettingDismissedVersion, version.Trim());
    }

    private static bool ShouldCheckNow(DatabaseService database)
    {
        var last = database.GetSetting(SettingLastCheckUtc, null);
        if (string.IsNullOrWhiteSpace(last))
            return true;

        // An unparsable stored time counts as due, so a bad setting triggers a check instead of
        // blocking checks. RoundtripKind keeps the UTC kind written by the "o" format.
        if (!DateTime.TryParse(last, null, DateTimeStyles.RoundtripKind, out var lastUtc))
            return true;

        return (DateTime.UtcNow - lastUtc) >= CheckInterval;
    }

    private static async Task<LatestReleaseInfo> TryFetchLatestReleaseAsync()
    {
        try
        {
            // Adds TLS 1.2 to the enabled protocols without removing others. Failure to set it is
            // ignored and the request is still attempted.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }
        catch { }

        try
        {
            var request = (HttpWebRequest)WebRequest.Create("https://updates.example/downloads/latest.json");
            request.Method = "GET";
            // Twelve-second limits apply both to getting a response and to reading the body.
            request.Timeout = 12000;
            request.ReadWriteTimeout = 12000;
            request.UserAgent = "SensorPulse/" + AppPaths.ApplicationVersion;

            using (var response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false))
            using (var stream = response.GetResponseStream())
            {
                // Only a 200 response with a body is parsed. Exceptions from the request or from
                // JSON parsing are caught below and also give null.
                if (stream == null || response.StatusCode != HttpStatusCode.OK)
                    return null;

                var serializer = new DataContractJsonSerializer(typeof(LatestReleaseInfo));
                return serializer.ReadObject(stream) as LatestReleaseInfo;
            }
        }
        catch
        {
            return null;
        }
    }

    private static bool TryParseVersion(string text, out Version version)
    {
        version = null;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        var trimmed = text.Trim();
        // Text from the first dash on is dropped, so "2.4.1-beta" parses as 2.4.1. A dash at index
        // 0 is kept and makes the parse fail. Version.TryParse needs two to four numeric parts, so
        // "3" alone fails.
        var dash = trimmed.IndexOf('-');
        if (dash > 0)
            trimmed = trimmed.Substring(0, dash);

        if (!Version.TryParse(trimmed, out version))
            return false;

        return true;
    }

    [DataContract]
    private sealed class LatestReleaseInfo
    {
        /// <summary>
        /// Maps the manifest's JSON field names to properties. Fields missing from the manifest
        /// stay null.
        /// </summary>
        [DataMember(Name = "version")]
        public string Version { get; set; }

        [DataMember(Name = "downloadUrl")]
        public string DownloadUrl { get; set; }

        [DataMember(Name = "releaseNotesUrl")]
        public string ReleaseNotesUrl { get; set; }
    }
}

public sealed class TrayNotificationRequest
{
    public string Title { get; set; }
    public string Body { get; set; }
    public TrayNotificationIcon Icon { get; set; }
    public string OpenUrl { get; set; }
    public string DismissVersion { get; set; }
}

public sealed class UpdateCheckResult
{
    public UpdateCheckStatus Status { get; private set; }
    public string CurrentVersion { get; private set; }
    public string AvailableVersion { get; private set; }
    public string DownloadPageUrl { get; private set; }

    public static UpdateCheckResult UpToDate(string currentVersion)
    {
        return new UpdateCheckResult
        {
            Status = UpdateCheckStatus.UpToDate,
            CurrentVersion = currentVersion
        };
    }

    public static UpdateCheckResult Available(string availableVersion, string downloadPageUrl)
    {
        return new UpdateCheckResult
        {
            Status = UpdateCheckStatus.UpdateAvailable,
            AvailableVersion = availableVersion,
            DownloadPageUrl = downloadPageUrl
        };
    }

    public static UpdateCheckResult Failed()
    {
        // Only Status is set; the version and URL properties stay null.
        return new UpdateCheckResult { Status = UpdateCheckStatus.Failed };
    }
}
