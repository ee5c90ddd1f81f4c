/*
 * Provides local file helpers and one upload pass. LocalFiles keeps its files under the per-user
 * local application data folder, and AtomicWrite replaces a file from a flushed temp copy.
 * SyncSession.Pass refreshes the token near expiry, then builds trades per account from that
 * account's fills and imports each trade whose id is not yet in the sent set. A failing account is
 * marked paused while the others continue, unless it is the only account.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using DraviTia;

namespace BrataRa;

public record AccountSettings(string Account, DateTimeOffset Start, string SourceTimezone, Dictionary<string,decimal?> Fees);
public record Profile(string UserId, string Email, string Account, DateTimeOffset Start, string SourceTimezone,
  Dictionary<string,decimal?> Fees, string AccessToken, string RefreshToken, DateTimeOffset ExpiresAt,
  string? WebsiteOrigin = null, List<AccountSettings>? Accounts = null);

public static class LocalFiles
{
  public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraviTia");
  public static string ProfilePath => Path.Combine(Folder, "atas-autosync.profile");
  public static string FillsPath => Path.Combine(Folder, "fills.jsonl");
  /// <summary>
  /// FileShare.None makes a second open fail while the returned stream is held, so the caller must
  /// keep it open to stay exclusive.
  /// </summary>
  public static FileStream AcquireLock() { Directory.CreateDirectory(Folder); return new FileStream(Path.Combine(Folder,"autosync.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None); }
  public static void AtomicWrite(string path, byte[] bytes)
  {
    var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
    // The target is replaced only after the temp file is flushed to disk. The finally removes the
    // temp file if writing or moving failed.
    try { using (var s=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)) { s.Write(bytes); s.Flush(true); } File.Move(temp,path,true); }
    finally { if (File.Exists(temp)) File.Delete(temp); }
  }
  /// <summary>
  /// Every exception is swallowed so that status reporting can never fail the caller.
  /// </summary>
  public static void Status(string message) { try { Directory.CreateDirectory(Folder); AtomicWrite(Path.Combine(Folder,"autosync-status.txt"), Encoding.UTF8.GetBytes(DateTimeOffset.Now.ToString("u") + "\n" + message + "\n")); } catch {} }
  public static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };
}
public sealed class SyncSession(IProfileStore store, ISyncApi api, Profile initial, HashSet<string> sent, Action<HashSet<string>> persistSent)
{
  public Profile Profile { get; private set; } = initial;
  public ConcurrentDictionary<string,string> AccountStatuses { get; } = new(StringComparer.Ordinal);
  public async Task<int> Pass(IReadOnlyList<Fill> fills, CancellationToken ct)
  {
    // Refreshes once within two minutes of expiry: with ExpiresAt at 12:00, any pass from 11:58 on
    // refreshes. The new profile is saved before use.
    if (DateTimeOffset.UtcNow >= Profile.ExpiresAt.AddMinutes(-2)) { var refreshed = await api.Refresh(Profile, ct); store.Save(refreshed); Profile = refreshed; }
    var saved=0;
    foreach (var account in AccountProfiles.All(Profile))
    {
      try
      {
        var zone = TimeZoneInfo.FindSystemTimeZoneById(account.SourceTimezone); int uploaded=0;
        // The fee is the value of the longest key that prefixes the group's first symbol. For
        // "ESZ5" with keys "E" and "ES", the "ES" value wins; no match gives null.
        foreach (var group in fills.Where(f=>f.account==account.Account).GroupBy(f=>f.security))
        foreach (var trade in Engine.Build(group, account.Account, account.Start, zone,
                 account.Fees.Where(x=>group.First().symbol.StartsWith(x.Key,StringComparison.OrdinalIgnoreCase)).OrderByDescending(x=>x.Key.Length).Select(x=>x.Value).FirstOrDefault()))
        {
          ct.ThrowIfCancellationRequested();
          var id=(string)trade["id"];
          // Ids already in sent are skipped, so re-reading the same fills never imports a trade
          // twice.
          if (sent.Contains(id)) continue;
          // Stops this account before importing. Trades uploaded earlier stay recorded in sent.
          if (trade["commissionKnown"] is not true) throw new Exception("Commission missing. Queued trades retained. Open Landedex website and use Connect ATAS to enter verified per-side fees.");
          // The set is persisted after every import, so a later failure keeps the record of
          // earlier uploads.
          await api.Import(Profile,trade,ct); sent.Add(id); persistSent(sent); saved++; uploaded++;
        }
        AccountStatuses[account.Account] = uploaded > 0 ? $"Synced {uploaded} closed trade(s) at {DateTimeOffset.Now:HH:mm:ss}." : "Automatic sync active · Waiting for new closed trades.";
      }
      catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
      catch (ReconnectRequiredException) { throw; }
      catch (Exception failure)
      {
        // Cancellation of ct and ReconnectRequiredException never reach here; they end the whole
        // pass.
        AccountStatuses[account.Account] = "Upload paused: " + failure.Message;
        if (AccountProfiles.All(Profile).Count == 1) throw;
      }
    }
    return saved;
  }
  public static List<Fill> ReadFills(string path)
  {
    using var f=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite); using var r=new StreamReader(f); var text=r.ReadToEnd();
    // Only text before the last newline is parsed, so a partly written final line is ignored, and
    // a file with no newline yields no fills.
    var end=text.LastIndexOf('\n'); if (end<0) return [];
    return text[..end].Split('\n',StringSplitOptions.RemoveEmptyEntries).Select(line=>JsonSerializer.Deserialize<Fill>(line,LocalFiles.Json)!).ToList();
  }
}
