/*
 * Exercises the whole pairing and sync path against the backend process. Each test starts on a
 * wiped data folder with one attached chart and a fresh sign-in. It then drives the worker's
 * /connect, /status and /disconnect endpoints the way the website would, checking the saved
 * profile, the sent-ids file, the status text and the backend's printed imports. Dispose detaches
 * the chart so the next test starts its own worker.
 */
using System.Net;
using System.Text.Json;
using ATAS.DataFeedsCore;
using BrataRa;
using static Landedex.Tests.Setup;

namespace Landedex.Tests;

/// <summary>The website's calls and the sync loop, through a chart's AutoWorker and the backend stand-in.</summary>
public class WorkerTests : IDisposable
{
    private readonly Capture capture;
    private readonly Profile login;

    public WorkerTests()
    {
        StartBackend();
        capture = Chart();
        login = SignIn();
    }

    public void Dispose() => capture.Dispose();

    /// <summary>
    /// Each call fetches a new nonce, because a nonce works only once.
    /// </summary>
    private static HttpResponseMessage Connect(object pairing) => Send(HttpMethod.Post, "/connect", Nonce(), pairing);

    private static Profile Saved() => new ProfileStore().Load();

    [Fact]
    public void Connect_saves_the_profile_and_sync_imports_each_closed_trade_once()
    {
        var nonce = Nonce();
        Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Post, "/connect", nonce, Pairing(login, expiresIn: 60)).StatusCode);
        // Reusing the same nonce is refused.
        Assert.Equal(HttpStatusCode.Forbidden, Send(HttpMethod.Post, "/connect", nonce, Pairing(login)).StatusCode);
        Assert.Equal(("ann@example.com", "Sim1", Origin), (Saved().Email, Saved().Account, Saved().WebsiteOrigin));

        capture.NewMyTrade(Trade(Guid.NewGuid().ToString(), OrderDirections.Buy, 100));
        capture.NewMyTrade(Trade(Guid.NewGuid().ToString(), OrderDirections.Sell, 102));
        Until(() => capture.ConnectionStatus.Contains("Sim1: Synced 1 closed trade(s)"));
        // The sent ids are read back after a restart, so the next pass imports nothing.
        capture.Dispose();
        // Detaching and attaching again restarts the worker, which reloads the saved profile and
        // the sent ids from disk.
        capture.Initialize();
        Until(() => capture.ConnectionStatus.Contains("Waiting for new closed trades"));

        var id = Assert.Single(JsonSerializer.Deserialize<string[]>(File.ReadAllBytes(Path.Combine(LocalFiles.Folder, "atas-autosync.sent")))!);
        // Buying at 100 and selling at 102 is 2 points × 2 = 4 gross, less 0.5 × 2 sides = 1 in
        // fees, which gives pnl=3. The backend printed this trade exactly once.
        Assert.Equal(1, Printed($"id={id} symbol=MNQ direction=Long qty=1 pnl=3"));
        // The 60-second token was refreshed before the import, and the new one saved.
        Assert.NotEqual(login.RefreshToken, Saved().RefreshToken);
        Assert.True(Saved().ExpiresAt > DateTimeOffset.UtcNow.AddMinutes(30));
        Assert.Contains("Sim1: ", File.ReadAllText(Path.Combine(LocalFiles.Folder, "autosync-status.txt")));
    }

    [Fact]
    public void Bad_connect_answers_400_and_saves_nothing()
    {
        var notFlat = Connect(Pairing(login, flat: false));
        Assert.Equal(HttpStatusCode.BadRequest, notFlat.StatusCode);
        Assert.Contains("Confirm the account is flat", Json(notFlat)["error"]!.GetValue<string>());
        // A fee table keyed only by ES is refused as well.
        Assert.Equal(HttpStatusCode.BadRequest, Connect(Pairing(login, fee: "ES")).StatusCode);
        // JSON sent as plain text with no JSON content type must be rejected.
        var plainText = new StringContent(JsonSerializer.Serialize(Pairing(login)));
        var request = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{AutoWorker.Port}/connect") { Content = plainText };
        request.Headers.Add("Origin", Origin);
        request.Headers.Add("X-Landedex-Pairing", Nonce());
        Assert.Equal(HttpStatusCode.BadRequest, Http.Send(request).StatusCode);
        Assert.False(File.Exists(LocalFiles.ProfilePath));
    }

    [Fact]
    public void Status_answers_only_the_connecting_website()
    {
        Connect(Pairing(login));
        var status = Json(Send(HttpMethod.Get, "/status", Nonce()));
        Assert.Equal((true, "ann@example.com", "Sim1"), (status["connected"]!.GetValue<bool>(), status["email"]!.GetValue<string>(), status["accounts"]![0]!["account"]!.GetValue<string>()));
        const string other = "https://other.example";
        // Another website gets a valid nonce, but the worker reports to it only that it is not
        // connected.
        Assert.False(Json(Send(HttpMethod.Get, "/status", Nonce(other), origin: other))["connected"]!.GetValue<bool>());
        Assert.Equal(HttpStatusCode.Forbidden, Send(HttpMethod.Get, "/status", "stale").StatusCode);
    }

    [Fact]
    public void Disconnecting_the_last_account_deletes_the_profile()
    {
        Connect(Pairing(login));
        var removal = new { login.UserId, login.AccessToken, Account = "Sim1" };
        const string other = "https://other.example";
        // A removal from a website other than the one that paired fails and leaves the profile
        // file in place.
        Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Post, "/disconnect", Nonce(other), removal, other).StatusCode);
        Assert.True(File.Exists(LocalFiles.ProfilePath));
        var answer = Send(HttpMethod.Post, "/disconnect", Nonce(), removal);
        Assert.False(Json(answer)["connected"]!.GetValue<bool>());
        Assert.False(File.Exists(LocalFiles.ProfilePath));
    }

    [Fact]
    public void Missing_commission_pauses_the_upload()
    {
        // Fees are given only for MGC while the trades are on MNQ, so the pass finds no commission
        // and reports a paused upload.
        Connect(Pairing(login, fee: "MGC"));
        capture.NewMyTrade(Trade(Guid.NewGuid().ToString(), OrderDirections.Sell, 100));
        capture.NewMyTrade(Trade(Guid.NewGuid().ToString(), OrderDirections.Buy, 99));
        Until(() => capture.ConnectionStatus.Contains("Upload paused: Commission missing"));
    }

    [Fact]
    public void Rejected_refresh_asks_to_reconnect()
    {
        // Refreshing once beforehand spends the login's refresh token, so when the worker later
        // refreshes the 60-second token it is rejected and asks for a reconnect.
        new SyncApi().Refresh(login, default).Wait();
        Connect(Pairing(login, expiresIn: 60));
        Until(() => capture.ConnectionStatus.Contains("use Connect ATAS to reconnect"));
    }
}
