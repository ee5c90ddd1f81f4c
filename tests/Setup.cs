/*
 * Shared helpers for every test class. Init points the platform's local data folder at a new
 * temporary directory before any test runs. StartBackend starts the backend process once on a free
 * port and passes its address to SyncApi through an environment variable. Chart wipes the data
 * folder and opens a Capture, which attaches the worker. Send, Nonce and Pairing make the requests
 * the website would make to the worker's port.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ATAS.DataFeedsCore;
using BrataRa;

// AutoWorker is one per process, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Landedex.Tests;

static class Setup
{
    public const string Origin = "https://journal.example";
    public static readonly HttpClient Http = new();
    public static readonly List<string> BackendLines = [];
    private static Process? backend;

    /// <summary>LocalFiles.Folder goes to a new temporary folder; LocalApplicationData follows XDG_DATA_HOME.</summary>
    [ModuleInitializer]
    internal static void Init() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory().FullName);

    /// <summary>Starts the backend stand-in once, on a free loopback port, and points SyncApi at it.</summary>
    public static void StartBackend()
    {
        if (backend is not null) return;
        // Binding to port 0 lets the OS choose a free port, which is then released for the backend
        // to take.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}";
        free.Stop();
        backend = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "Backend.dll"), "--urls", url, "--Logging:LogLevel:Microsoft.AspNetCore=Warning"]) { RedirectStandardOutput = true })!;
        // Output arrives on another thread, so the list is only touched under its own lock, as
        // Printed also does.
        backend.OutputDataReceived += (_, e) => { lock (BackendLines) if (e.Data is not null) BackendLines.Add(e.Data); };
        backend.BeginOutputReadLine();
        // Kills the backend when the test run ends, so no process is left bound to the port.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => backend.Kill();
        // Waits for the server's startup line so that no test calls the backend before it accepts
        // connections.
        Until(() => Printed("Now listening") > 0);
        Environment.SetEnvironmentVariable("LANDEDEX_API_URL", url);
    }

    public static int Printed(string text) { lock (BackendLines) return BackendLines.Count(l => l.Contains(text)); }

    public static void Until(Func<bool> condition)
    {
        // Polls every 100 ms for at most 300 tries, about 30 seconds, then asserts once more so a
        // timeout fails the test.
        for (var i = 0; i < 300 && !condition(); i++) Thread.Sleep(100);
        Assert.True(condition());
    }

    /// <summary>A Capture initialised the way ATAS does it, over an empty data folder.</summary>
    public static Capture Chart()
    {
        // Deleting the folder removes any profile, sent ids, fills and lock file left by an
        // earlier test.
        if (Directory.Exists(LocalFiles.Folder)) Directory.Delete(LocalFiles.Folder, true);
        var capture = new Capture();
        capture.Initialize();
        return capture;
    }

    public static MyTrade Trade(string id, OrderDirections direction, decimal price) => new()
    {
        Id = id, OrderDirection = direction, Price = price, Volume = 1, Time = DateTime.UtcNow,
        Portfolio = new() { AccountID = "Sim1" },
        Security = new() { SecurityId = "MNQZ6@CME", Code = "MNQZ6", TickSize = 0.25m, TickCost = 0.5m }
    };

    public static HttpResponseMessage Send(HttpMethod method, string path, string? nonce = null, object? body = null, string origin = Origin)
    {
        var request = new HttpRequestMessage(method, $"http://127.0.0.1:{AutoWorker.Port}{path}");
        request.Headers.Add("Origin", origin);
        // Only requests that go past the challenge carry the nonce header.
        if (nonce is not null) request.Headers.Add("X-Landedex-Pairing", nonce);
        if (body is not null) request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        return Http.Send(request);
    }

    public static JsonNode Json(HttpResponseMessage response) => JsonNode.Parse(response.Content.ReadAsStream())!;

    public static string Nonce(string origin = Origin) => Json(Send(HttpMethod.Get, "/challenge", origin: origin))["nonce"]!.GetValue<string>();

    public static Profile SignIn() =>
        new SyncApi().SignIn("ann@example.com", "ann-password", new Profile("", "", "", default, "", [], "", "", default), default).Result;

    /// <summary>The body the website posts to /connect for a signed-in login.</summary>
    public static object Pairing(Profile login, int expiresIn = 3600, bool flat = true, string fee = "MNQ") => new
    {
        login.UserId, login.AccessToken, login.RefreshToken, ExpiresIn = expiresIn, Account = "Sim1",
        SourceTimezone = "America/New_York", Fees = new Dictionary<string, decimal?> { [fee] = 0.5m }, FlatConfirmed = flat
    };
}
