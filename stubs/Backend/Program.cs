// Stand-in for the journal's backend, a hosted sign-in and database service that can't be had here:
// only the calls SyncApi makes, with users from users.json and tokens and trades kept in memory.
// Start: dotnet run --project stubs/Backend -- --urls http://127.0.0.1:PORT
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

// Answers the sign-in, user lookup and trade import calls from memory: users come from users.json,
// each grant issues a new token pair, a refresh token works only once, and a trade resent under
// the same user and ID replaces the stored one.
var app = WebApplication.Create(args);
var users = JsonSerializer.Deserialize<User[]>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "users.json")), JsonSerializerOptions.Web)!;
var access = new ConcurrentDictionary<string, (User User, DateTimeOffset Expires)>();
var refresh = new ConcurrentDictionary<string, User>();
var trades = new ConcurrentDictionary<(string User, string Id), JsonObject>();

app.Use(async (context, next) =>
{
    if (string.IsNullOrEmpty(context.Request.Headers["apikey"])) context.Response.StatusCode = 401;
    else await next();
});

object Issue(User user)
{
    string token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    var (accessToken, refreshToken) = (token(), token());
    access[accessToken] = (user, DateTimeOffset.UtcNow.AddHours(1));
    refresh[refreshToken] = user;
    return new { access_token = accessToken, refresh_token = refreshToken, expires_in = 3600, user = new { id = user.Id, email = user.Email } };
}

User? Bearer(HttpRequest request) =>
    access.TryGetValue(request.Headers.Authorization.ToString().Replace("Bearer ", ""), out var entry) && entry.Expires > DateTimeOffset.UtcNow ? entry.User : null;

app.MapPost("/auth/v1/token", (string grant_type, JsonObject body) =>
{
    User? user = grant_type switch
    {
        "password" => users.FirstOrDefault(u => u.Email == (string?)body["email"] && u.Password == (string?)body["password"]),
        "refresh_token" => refresh.TryRemove((string?)body["refresh_token"] ?? "", out var owner) ? owner : null,
        _ => null
    };
    return user is null ? Results.BadRequest(new { error = "invalid_grant" }) : Results.Ok(Issue(user));
});

app.MapGet("/auth/v1/user", (HttpRequest request) =>
    Bearer(request) is { } user ? Results.Ok(new { id = user.Id, email = user.Email }) : Results.Unauthorized());

app.MapPost("/rest/v1/rpc/landedex_import_trade", (HttpRequest request, JsonObject body) =>
{
    if (Bearer(request) is not { } user) return Results.Unauthorized();
    if (body["p_trade"] is not JsonObject trade || (string?)trade["id"] is not { Length: > 0 } id) return Results.BadRequest(new { error = "trade id missing" });
    trades[(user.Id, id)] = trade;
    Console.WriteLine($"imported trade user={user.Email} id={id} symbol={trade["symbol"]} direction={trade["direction"]} qty={trade["qty"]} pnl={trade["pnl"]} commission={trade["commission"]} stored={trades.Keys.Count(k => k.User == user.Id)}");
    return Results.Text("null", "application/json");
});

app.Run();

record User(string Id, string Email, string Password);
