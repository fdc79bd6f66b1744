namespace SensorPulse.Helpers;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using SensorPulse.Models;

/// <summary>
/// Delegate bundle supplying the JSON payloads for the local sensor API.
/// </summary>
public sealed class LocalSensorApiHandlers
{
    public Func<string>? Sensors { get; set; }
    public Func<string>? Quicklook { get; set; }
    public Func<string>? Alerts { get; set; }
    public Func<string>? Companion { get; set; }

    /// <summary>
    /// Returns a JSON history payload for a string argument and an integer argument.
    /// </summary>
    public Func<string, int, string>? History { get; set; }
}

/// <summary>
/// One cached live reading as served by the local sensor API.
/// </summary>
public sealed class LocalApiSensorReading
{
    public double Value { get; set; }
    public bool HasReading { get; set; }
    public SensorSeverity Severity { get; set; }
}

/// <summary>
/// The JSON API on http://127.0.0.1:{port}/ (and, with remote access, on the LAN IPv4 address):
/// GET /api/health, /api/sensors, /api/quicklook, /api/alerts, /api/companion and
/// /api/history/{sensorId}?minutes=60. Requests are answered on pool threads, never on the UI
/// thread. Calls from other machines always need the token (Authorization: Bearer or ?token=);
/// on this PC it is asked for once a token is set, except for /api/health.
/// </summary>
public sealed class LocalSensorApiServer : IDisposable
{
    private const string HistoryPrefix = "/api/history/";
    private const int DefaultHistoryMinutes = 60;

    private readonly object _sync = new();
    private HttpListener? _listener;
    private HttpListener? _lanListener;
    private LocalSensorApiHandlers _handlers = new();
    private string? _token;

    public bool IsRunning => _listener?.IsListening == true;

    public bool IsLanListening => _lanListener?.IsListening == true;

    /// <summary>The LAN address of the last start with remote access, or null.</summary>
    public string? LanAddress { get; private set; }

    /// <summary>
    /// Stops a running listener first, so calling it again applies a new port, token or
    /// remote-access choice. Throws when localhost cannot be bound; a failed LAN bind only
    /// leaves IsLanListening false.
    /// </summary>
    public void Start(int port, LocalSensorApiHandlers handlers, string? apiToken, bool remoteAccessEnabled)
    {
        lock (_sync)
        {
            Stop();
            LanAddress = null;
            _handlers = handlers ?? new LocalSensorApiHandlers();
            _token = string.IsNullOrWhiteSpace(apiToken) ? null : apiToken!.Trim();
            var portText = port.ToString(CultureInfo.InvariantCulture);
            _listener = Listen("http://127.0.0.1:" + portText + "/", "http://localhost:" + portText + "/");
            if (!remoteAccessEnabled)
                return;

            LanAddress = DetectLanIPv4Address();
            if (LanAddress == null)
                return;

            try
            {
                // On Windows a LAN prefix needs administrator rights or a URL reservation.
                _lanListener = Listen("http://" + LanAddress + ":" + portText + "/");
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogWarning("Local sensor API could not listen on " + LanAddress + ": " + ex.Message, nameof(LocalSensorApiServer));
            }
        }
    }

    /// <summary>Safe to call at any time, also when nothing runs.</summary>
    public void Stop()
    {
        lock (_sync)
        {
            Close(ref _listener);
            Close(ref _lanListener);
        }
    }

    public void Dispose() => Stop();

    /// <summary>The IPv4 address of the first active network adapter with a gateway, or null.</summary>
    public static string? DetectLanIPv4Address()
    {
        try
        {
            var candidates = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up &&
                            n.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                            n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                .Select(n => n.GetIPProperties())
                .OrderByDescending(p => p.GatewayAddresses.Any(g => !g.Address.Equals(IPAddress.Any)));
            foreach (var properties in candidates)
            {
                var address = properties.UnicastAddresses
                    .Select(u => u.Address)
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork &&
                                         !IPAddress.IsLoopback(a) &&
                                         !a.ToString().StartsWith("169.254.", StringComparison.Ordinal));
                if (address != null)
                    return address.ToString();
            }
        }
        catch (NetworkInformationException)
        {
        }

        return null;
    }

    private HttpListener Listen(params string[] prefixes)
    {
        var listener = new HttpListener();
        foreach (var prefix in prefixes)
            listener.Prefixes.Add(prefix);
        listener.Start();
        new Thread(() => AcceptLoop(listener)) { IsBackground = true, Name = "SensorPulse.LocalApi" }.Start();
        return listener;
    }

    private static void Close(ref HttpListener? listener)
    {
        try
        {
            listener?.Close();
        }
        catch (ObjectDisposedException)
        {
        }

        listener = null;
    }

    private void AcceptLoop(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = listener.GetContext();
            }
            catch (Exception)
            {
                // Closing the listener ends GetContext with an exception.
                return;
            }

            ThreadPool.QueueUserWorkItem(_ => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var raw = request.RawUrl ?? "/";
        var query = raw.IndexOf('?');
        var path = query >= 0 ? raw.Substring(0, query) : raw;
        int status;
        string body;
        try
        {
            LocalSensorApiActivityTracker.RecordRequest(path, request.RemoteEndPoint?.Address);
            if (request.HttpMethod == "OPTIONS")
            {
                status = 204;
                body = string.Empty;
            }
            else if (request.HttpMethod != "GET" && request.HttpMethod != "HEAD")
            {
                (status, body) = (405, ErrorJson("method not allowed"));
            }
            else if (!IsAuthorized(request, path))
            {
                (status, body) = (401, ErrorJson("unauthorized"));
            }
            else
            {
                (status, body) = Route(path, request.QueryString["minutes"]);
            }
        }
        catch (Exception ex)
        {
            (status, body) = (500, ErrorJson(ex.Message));
        }

        Respond(context.Response, status, body, request.HttpMethod == "HEAD");
    }

    private (int Status, string Body) Route(string path, string? minutesText)
    {
        var handlers = _handlers;
        if (path.StartsWith(HistoryPrefix, StringComparison.OrdinalIgnoreCase))
        {
            // Sensor ids contain slashes, so everything after the prefix is the id, encoded or not.
            var id = Uri.UnescapeDataString(path.Substring(HistoryPrefix.Length));
            var minutes = int.TryParse(minutesText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var m) ? m : DefaultHistoryMinutes;
            return Answer(handlers.History == null ? null : () => handlers.History(id, minutes));
        }

        switch (path.ToLowerInvariant())
        {
            case "/api/health":
                return (200, new JavaScriptSerializer().Serialize(new Dictionary<string, object>
                {
                    ["status"] = "ok",
                    ["app"] = "SensorPulse",
                    ["version"] = AppPaths.ApplicationVersion,
                    ["machine"] = Environment.MachineName,
                    ["timeUtc"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
                }));
            case "/api/sensors":
                return Answer(handlers.Sensors);
            case "/api/quicklook":
                return Answer(handlers.Quicklook);
            case "/api/alerts":
                return Answer(handlers.Alerts);
            case "/api/companion":
                return Answer(handlers.Companion);
            default:
                return (404, ErrorJson("not found"));
        }
    }

    private static (int Status, string Body) Answer(Func<string>? handler)
    {
        return handler == null ? (503, ErrorJson("unavailable")) : (200, handler() ?? "null");
    }

    private bool IsAuthorized(HttpListenerRequest request, string path)
    {
        var address = request.RemoteEndPoint?.Address;
        var local = address != null && IPAddress.IsLoopback(address);
        var token = _token;
        if (token == null)
            return local;
        if (local && string.Equals(path, "/api/health", StringComparison.OrdinalIgnoreCase))
            return true;

        var header = request.Headers["Authorization"];
        var presented = header != null && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            ? header.Substring(7).Trim()
            : request.QueryString["token"]?.Trim();
        return presented != null && FixedTimeEquals(presented, token);
    }

    private static bool FixedTimeEquals(string presented, string expected)
    {
        // Compares every character, so the time taken does not tell how much of a guess matched.
        var difference = presented.Length ^ expected.Length;
        for (var i = 0; i < presented.Length; i++)
            difference |= presented[i] ^ expected[i % expected.Length];
        return difference == 0;
    }

    private static string ErrorJson(string message)
    {
        return new JavaScriptSerializer().Serialize(new Dictionary<string, object> { ["error"] = message });
    }

    private static void Respond(HttpListenerResponse response, int status, string body, bool headOnly)
    {
        try
        {
            var bytes = Encoding.UTF8.GetBytes(body ?? string.Empty);
            response.StatusCode = status;
            response.ContentType = "application/json; charset=utf-8";
            response.Headers["Cache-Control"] = "no-cache";
            response.Headers["Access-Control-Allow-Origin"] = "*";
            response.Headers["Access-Control-Allow-Headers"] = "Authorization";
            response.ContentLength64 = headOnly ? 0 : bytes.Length;
            if (!headOnly)
                response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
        catch (Exception)
        {
            // The client went away; nothing is left to answer.
        }
    }
}
