using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace BrataRa
{
    /// <summary>
    /// Keeps the Profile as JSON at LocalFiles.ProfilePath, replaced whole on each save.
    /// </summary>
    public sealed class ProfileStore : IProfileStore
    {
        public Profile Load() => JsonSerializer.Deserialize<Profile>(File.ReadAllBytes(LocalFiles.ProfilePath), LocalFiles.Json)!;
        public void Save(Profile profile) => LocalFiles.AtomicWrite(LocalFiles.ProfilePath, JsonSerializer.SerializeToUtf8Bytes(profile, LocalFiles.Json));
    }
}
