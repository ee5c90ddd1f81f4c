/*
 * Body of POST /connect, range-checked before the connect delegate runs.
 */
namespace BrataRa;

public record PairRequest(string UserId, string AccessToken, string RefreshToken, int ExpiresIn, string Account, string SourceTimezone, Dictionary<string, decimal?> Fees, bool FlatConfirmed);
