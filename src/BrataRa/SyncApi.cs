/*
 * Sends account sign-in, token refresh, user checks and trade uploads to a remote JSON HTTP
 * service over one shared HttpClient. Sign-in and refresh go through Post and then Tokens, which
 * turns the response into an updated Profile. Import reuses Post with the profile's access token.
 * VerifyUser makes its own GET request. Failures are split into ReconnectRequiredException, when
 * the user must sign in again, and plain exceptions for upload errors the message treats as
 * retryable.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace BrataRa;
/// <summary>
/// Signals that stored credentials can no longer be used and the user must reconnect, as distinct
/// from a transient failure.
/// </summary>
public sealed class ReconnectRequiredException : Exception { public ReconnectRequiredException(string message) : base(message) { } }
public sealed class SyncApi : ISyncApi, IDisposable
{
    /// <summary>
    /// Each request path is appended directly to this base, so paths must start with a slash.
    /// </summary>
    private readonly string Api = Environment.GetEnvironmentVariable("LANDEDEX_API_URL") ?? "https://journal-backend.example";
    private const string Key = "YOUR_SUPABASE_PUBLISHABLE_KEY";
    private readonly HttpClient http;
    /// <summary>
    /// A caller can supply its own message handler; either way the 25-second timeout applies to
    /// every request.
    /// </summary>
    public SyncApi(HttpMessageHandler? handler = null)
    { http = handler is null ? new HttpClient() : new HttpClient(handler); http.Timeout = TimeSpan.FromSeconds(25); }
    /// <summary>
    /// Serializes the body as JSON and sends it with the key header and, when a token is given, a
    /// bearer header. The auth flag only changes how failure statuses are classified.
    /// </summary>
    private async Task<JsonNode> Post(string path, object body, string? token, CancellationToken ct, bool auth = false)
    {
        using HttpRequestMessage req = new(HttpMethod.Post, Api + path);
        req.Headers.Add("apikey", Key);
        if (token != null) req.Headers.Authorization = new("Bearer", token);
        req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using HttpResponseMessage res = await http.SendAsync(req, ct);
        string text = await res.Content.ReadAsStringAsync(ct);
        if (!res.IsSuccessStatusCode)
        {
            // For sign-in and refresh (auth true), 400, 401 and 403 all mean reconnect; for other
            // calls only 401 does. A 400 from Import therefore falls through to the generic
            // exception below.
            if ((auth && (int)res.StatusCode is 400 or 401 or 403) || res.StatusCode == HttpStatusCode.Unauthorized)
                throw new ReconnectRequiredException("Connection expired or sign-in was rejected. Open your Landedex website and use Connect ATAS to reconnect.");
            throw new Exception($"Upload unavailable (HTTP {(int)res.StatusCode}). Queued executions are retained; retrying automatically.");
        }
        // A body that parses to JSON null is replaced by a true value, so callers still receive a
        // node.
        return JsonNode.Parse(text) ?? JsonValue.Create(true)!;
    }
    private static Profile Tokens(JsonNode json, Profile template)
    {
        // A template with an empty UserId accepts any account; a non-empty one must match the
        // returned id exactly.
        string actual = json["user"]?["id"]?.GetValue<string>() ?? throw new Exception("Authentication response did not contain an account ID.");
        if (template.UserId.Length > 0 && template.UserId != actual) throw new ReconnectRequiredException("The connection belongs to a different Landedex account. Reconnect required.");
        // Expiry is counted from the local clock at parse time, for example expires_in 3600 gives
        // one hour from now. The email keeps the template's value when the response has none.
        return template with { UserId = actual, Email = json["user"]?["email"]?.GetValue<string>() ?? template.Email,
            AccessToken = json["access_token"]!.GetValue<string>(), RefreshToken = json["refresh_token"]!.GetValue<string>(),
            ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(json["expires_in"]!.GetValue<int>()) };
    }
    public async Task<Profile> SignIn(string email, string password, Profile template, CancellationToken ct)
        => Tokens(await Post("/auth/v1/token?grant_type=password", new { email, password }, null, ct, true), template);
    /// <summary>
    /// The current profile serves as the template, so a refresh that returns a different account id
    /// is rejected.
    /// </summary>
    public async Task<Profile> Refresh(Profile profile, CancellationToken ct)
        => Tokens(await Post("/auth/v1/token?grant_type=refresh_token", new { refresh_token = profile.RefreshToken }, null, ct, true), profile);
    /// <summary>
    /// The trade dictionary is sent wrapped as p_trade, and the response node is discarded.
    /// </summary>
    public Task Import(Profile profile, Dictionary<string, object?> trade, CancellationToken ct)
        => Post("/rest/v1/rpc/landedex_import_trade", new { p_trade = trade }, profile.AccessToken, ct);
    public async Task<string> VerifyUser(string token, string expectedId, CancellationToken ct)
    {
        using HttpRequestMessage req = new(HttpMethod.Get, Api + "/auth/v1/user");
        req.Headers.Add("apikey", Key);
        req.Headers.Authorization = new("Bearer", token);
        using HttpResponseMessage res = await http.SendAsync(req, ct);
        // Any non-success status, not only 401, is treated as needing reconnection.
        if (!res.IsSuccessStatusCode) throw new ReconnectRequiredException("Sign in again before connecting ATAS.");
        JsonNode? json = JsonNode.Parse(await res.Content.ReadAsStringAsync(ct));
        if (json?["id"]?.GetValue<string>() != expectedId) throw new ReconnectRequiredException("Landedex account verification failed.");
        // Returns an empty string when the verified user has no email.
        return json?["email"]?.GetValue<string>() ?? "";
    }
    public void Dispose() => http.Dispose();
}
