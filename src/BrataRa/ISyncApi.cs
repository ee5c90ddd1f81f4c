/*
 * Contract for syncing a Profile: Refresh asynchronously yields a Profile from the given one, and
 * Import sends one trade, a string-keyed dictionary, for a profile; both take a cancellation
 * token.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BrataRa
{
    public interface ISyncApi
    {
        Task<Profile> Refresh(Profile profile, CancellationToken ct);
        Task Import(Profile profile, Dictionary<string, object?> trade, CancellationToken ct);
    }
}
