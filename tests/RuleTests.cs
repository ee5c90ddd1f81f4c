/*
 * Pins the rules the sync depends on. Engine turns fills into round trips with averaged entries,
 * per-side fees and reversals. AccountProfiles merges, caps and removes accounts per login and
 * website. ReadFills skips a torn last line. SyncApi maps auth failures to
 * ReconnectRequiredException. F builds fills with a tick size of 0.25 and a tick value of 0.5, so
 * one point is worth 2.
 */
using System.Net;
using BrataRa;
using DraviTia;
using static Landedex.Tests.Setup;

namespace Landedex.Tests;

/// <summary>The rules the jobs rest on: the trade engine, the account list, the fills file and SyncApi.</summary>
public class RuleTests
{
    private static Fill F(string id, string side, decimal price, decimal quantity, int minute, decimal? commission = null) =>
        new(id, "A", "MNQ@CME", "MNQZ6", side, price, quantity, $"2026-12-15T15:{minute:00}:00Z", "Utc", commission, 0.25m, 0.5m, "");

    private static List<Dictionary<string, object>> Build(decimal? fee, params Fill[] fills) =>
        Engine.Build(fills, "A", DateTimeOffset.Parse("2026-12-15T00:00:00Z"), TimeZoneInfo.Utc, fee);

    [Fact]
    public void Entries_are_averaged_and_fees_taken_per_side()
    {
        // Entries average to (2×100 + 1×103) / 3 = 101. Selling 3 at 104 gives 3 points × 3 × 2 =
        // 18 gross, fees are 0.5 × 3 contracts × 2 sides = 3, and pnl is 15.
        var trade = Assert.Single(Build(0.5m, F("1", "Buy", 100, 2, 1), F("2", "Buy", 103, 1, 2), F("3", "Sell", 104, 3, 3)));
        Assert.Equal(("Long", "3", 18m, 3m, 15m), (trade["direction"], trade["qty"], trade["grossPnl"], trade["commission"], trade["pnl"]));
    }

    [Fact]
    public void A_fill_past_flat_closes_the_round_and_opens_the_reverse()
    {
        // Selling 2 against a long of 1 closes it at +1 point, worth 2, and opens a short at 101.
        // That short closes at 100.5 for 0.5 point, worth 1.
        var trades = Build(0m, F("1", "Buy", 100, 1, 1), F("2", "Sell", 101, 2, 2), F("3", "Buy", 100.5m, 1, 3));
        Assert.Equal(["Long", "Short"], trades.Select(t => t["direction"]));
        Assert.Equal([2m, 1m], trades.Select(t => t["grossPnl"]));
        Assert.NotEqual(trades[0]["id"], trades[1]["id"]);
    }

    [Fact]
    public void Unknown_fees_and_repeated_fill_ids_count_once_and_give_gross()
    {
        // Fill 1 appears twice but counts once, so qty is 1. With a commission of -1 and no fee
        // given, the commission is unknown and pnl stays at the gross 1 point × 2 = 2.
        var trade = Assert.Single(Build(null, F("1", "Buy", 100, 1, 1, -1m), F("1", "Buy", 100, 1, 1, -1m), F("2", "Sell", 101, 1, 2)));
        Assert.Equal(("1", false, null, 2m), (trade["qty"], trade["commissionKnown"], (object?)trade["commission"], trade["pnl"]));
    }

    [Fact]
    public void Same_login_keeps_its_accounts_and_their_start()
    {
        var start = DateTimeOffset.Parse("2026-01-01T00:00:00Z");
        Profile Login(string user, string account, DateTimeOffset at) => new(user, "", account, at, "UTC", [], "", "", default, Origin);
        var one = AccountProfiles.Add(null, Login("u", "A", start));
        var two = AccountProfiles.Add(one, Login("u", "B", start.AddDays(1)));
        // Adding A again moves it after B but keeps the first login's start time.
        var again = AccountProfiles.Add(two, Login("u", "A", start.AddDays(2)));
        Assert.Equal(["B", "A"], AccountProfiles.All(again).Select(a => a.Account));
        Assert.Equal(start, again.Start);
        // Another user's login replaces the account list instead of joining it.
        Assert.Single(AccountProfiles.All(AccountProfiles.Add(two, Login("other", "C", start))));

        var full = Enumerable.Range(0, 50).Aggregate((Profile?)null, (p, i) => AccountProfiles.Add(p, Login("u", $"X{i}", start)))!;
        // Adding an account that is already in a full list of 50 is accepted without growing the
        // list, while a 51st new one throws.
        Assert.Equal(50, AccountProfiles.All(AccountProfiles.Add(full, Login("u", "X0", start))).Count);
        Assert.Throws<Exception>(() => AccountProfiles.Add(full, Login("u", "Y", start)));

        // A website other than the one that paired cannot remove accounts.
        Assert.Throws<InvalidOperationException>(() => AccountProfiles.RemoveAuthorized(two, "https://other.example", "u", "A"));
        Assert.Equal("B", AccountProfiles.RemoveAuthorized(two, Origin, "u", "A")!.Account);
        // Removing the only account leaves no profile.
        Assert.Null(AccountProfiles.Remove(one, "A"));
    }

    [Fact]
    public void A_partly_written_last_line_is_not_read()
    {
        var path = Path.GetTempFileName();
        // The third line stops mid-object, as it would if a writer were interrupted.
        File.WriteAllText(path, "{\"id\":\"1\"}\n{\"id\":\"2\"}\n{\"id\":");
        Assert.Equal(["1", "2"], SyncSession.ReadFills(path).Select(f => f.id));
    }

    [Fact]
    public void Sign_in_gives_the_logins_tokens_and_refuses_others()
    {
        StartBackend();
        var login = SignIn();
        Assert.Equal(("ann@example.com", 64), (login.Email, login.AccessToken.Length));
        using var api = new SyncApi();
        // A wrong password and a different login's credentials are both treated as a login that
        // must reconnect.
        Assert.ThrowsAsync<ReconnectRequiredException>(() => api.SignIn("ann@example.com", "wrong", login, default)).Wait();
        Assert.ThrowsAsync<ReconnectRequiredException>(() => api.SignIn("bob@example.com", "bob-password", login, default)).Wait();
    }

    /// <summary>
    /// Answers every request with the given status code and an empty JSON body, so SyncApi can be
    /// tested without a server.
    /// </summary>
    private sealed class Answer(HttpStatusCode code) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(code) { Content = new StringContent("{}") });
    }

    [Fact]
    public void Only_a_rejected_login_forces_a_reconnect()
    {
        var profile = new Profile("u", "", "A", default, "UTC", [], "access", "refresh", default);
        Assert.ThrowsAsync<ReconnectRequiredException>(() => new SyncApi(new Answer(HttpStatusCode.Unauthorized)).Import(profile, [], default)).Wait();
        // A 403 on import fails the pass but does not end the pairing, while the same 403 on a
        // token refresh does.
        Assert.IsNotType<ReconnectRequiredException>(Assert.ThrowsAnyAsync<Exception>(() => new SyncApi(new Answer(HttpStatusCode.Forbidden)).Import(profile, [], default)).Result);
        Assert.ThrowsAsync<ReconnectRequiredException>(() => new SyncApi(new Answer(HttpStatusCode.Forbidden)).Refresh(profile, default)).Wait();
    }
}
