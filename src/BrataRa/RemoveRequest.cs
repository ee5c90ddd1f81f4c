/*
 * Body of POST /disconnect, checked before the remove delegate receives it.
 */
namespace BrataRa;

public record RemoveRequest(string UserId, string AccessToken, string Account);
