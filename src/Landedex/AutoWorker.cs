/*
 * Runs one background uploader per process for however many charts are open. Attach and Detach
 * count the charts under Gate: the first Attach takes the file lock, reloads the sent ids and any
 * saved profile, and starts the loopback pairing server and the timed loop. The last Detach
 * cancels and awaits the loop before closing the server, the API client and the lock. The
 * website's Connect and Disconnect callbacks and every sync Pass run one at a time under Work.
 * Between them they replace the shared session, reconnectRequired and status fields that State and
 * Status read.
 */
using System.Text.Json;
using BrataRa;

namespace Landedex
{
    /// <summary>
    /// The background work shared by every chart: the first Attach takes the single-instance lock and
    /// starts the pairing server and the sync loop, the last Detach stops them.
    /// </summary>
    public static class AutoWorker
    {
        /// <summary>The loopback port the website pairs through.</summary>
        public const int Port = 48620;
        private const string NotConnected = "Not connected. Open your Landedex website and use Connect ATAS.";
        /// <summary>
        /// Task.Delay runs after each pass finishes, so a slow pass pushes the next one back
        /// instead of letting passes overlap.
        /// </summary>
        private static readonly TimeSpan Interval = TimeSpan.FromSeconds(3);
        /// <summary>
        /// Guards the chart count and the start and stop steps, so two charts opening or closing
        /// together cannot both start or both stop the worker.
        /// </summary>
        private static readonly object Gate = new();
        /// <summary>Connect, disconnect and sync passes take turns, so each sees the others' profile.</summary>
        private static readonly SemaphoreSlim Work = new(1, 1);
        private static readonly ProfileStore Store = new();
        /// <summary>
        /// Only the change from 0 to 1 starts the worker, and only the change from 1 to 0 stops it.
        /// </summary>
        private static int charts;
        /// <summary>
        /// Only incremented here, and nothing in this class resets it, so the count lasts for the
        /// life of the process.
        /// </summary>
        private static int failedCaptures;
        private static string status = "Not started.";
        private static FileStream? lockFile;
        private static LocalPairingServer? server;
        private static CancellationTokenSource? stop;
        private static Task? loop;
        private static SyncApi? api;
        private static SyncSession? session;
        /// <summary>
        /// Ids already imported. The same set goes to every new session, and each session saves it
        /// through the callback in Use.
        /// </summary>
        private static HashSet<string> sent = [];
        private static bool reconnectRequired;

        private static string SentPath => Path.Combine(LocalFiles.Folder, "atas-autosync.sent");

        /// <summary>
        /// With two failed captures and an active session this reads "2 execution(s) could not be
        /// recorded. Automatic sync active."
        /// </summary>
        public static string Status => (failedCaptures > 0 ? $"{failedCaptures} execution(s) could not be recorded. " : "") + status;

        public static void CaptureFailed() => Interlocked.Increment(ref failedCaptures);

        public static void Attach()
        {
            lock (Gate)
            {
                // The post-increment lets only the first caller through. The count also grows when
                // the lock is refused below, so each later Detach still has a matching Attach.
                if (charts++ > 0) return;
                try { lockFile = LocalFiles.AcquireLock(); }
                catch (IOException)
                {
                    status = "Automatic sync is already running in another ATAS window.";
                    return;
                }
                api = new SyncApi();
                sent = File.Exists(SentPath) ? JsonSerializer.Deserialize<HashSet<string>>(File.ReadAllBytes(SentPath))! : [];
                session = null;
                status = NotConnected;
                // Resuming the saved profile means a restarted ATAS syncs again without the
                // website pairing once more.
                if (File.Exists(LocalFiles.ProfilePath)) Use(Store.Load());
                server = new LocalPairingServer(Port, Connect, State, Disconnect);
                server.Start();
                stop = new CancellationTokenSource();
                loop = Task.Run(() => Loop(stop.Token));
            }
        }

        public static void Detach()
        {
            lock (Gate)
            {
                // The first check stops the count from going below zero. A null lockFile means
                // this process never got the lock, so it has no loop or server to stop.
                if (charts == 0 || --charts > 0 || lockFile is null) return;
                stop!.Cancel();
                // When cancellation hits Work.WaitAsync, the exception escapes Loop, and Wait
                // rethrows it wrapped in AggregateException, which is expected here.
                try { loop!.Wait(); } catch (AggregateException) { }
                server!.DisposeAsync().AsTask().Wait();
                api!.Dispose();
                // Releasing the lock last lets another ATAS window start its own worker only after
                // this one has stopped.
                lockFile.Dispose();
                lockFile = null;
                status = "Stopped.";
            }
        }

        private static void Use(Profile profile)
        {
            // The callback writes the sent ids atomically, so a crash mid-write cannot leave a
            // half-written file for Attach to read.
            session = new SyncSession(Store, api!, profile, sent, ids => LocalFiles.AtomicWrite(SentPath, JsonSerializer.SerializeToUtf8Bytes(ids)));
            reconnectRequired = false;
            status = "Automatic sync active.";
        }

        private static async Task Loop(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                // Holding Work for the whole pass stops Connect or Disconnect from swapping the
                // session while it uploads. The delay below runs outside it, so website calls can
                // get in between passes.
                await Work.WaitAsync(ct);
                try { await Pass(ct); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
                finally { Work.Release(); }
                try { await Task.Delay(Interval, ct); } catch (OperationCanceledException) { return; }
            }
        }

        private static async Task Pass(CancellationToken ct)
        {
            // The loop keeps ticking but does nothing until a profile exists and any rejected
            // login has been paired again.
            if (session is null || reconnectRequired) return;
            try
            {
                await session.Pass(File.Exists(LocalFiles.FillsPath) ? SyncSession.ReadFills(LocalFiles.FillsPath) : [], ct);
                status = string.Join("\n", session.AccountStatuses.Select(x => $"{x.Key}: {x.Value}"));
            }
            catch (ReconnectRequiredException e)
            {
                // No more passes until the website connects again with new tokens.
                reconnectRequired = true;
                status = e.Message;
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // Retried on the next round.
                status = "Upload paused: " + e.Message;
            }
            // Only passes that actually ran reach this line, so the status file keeps the last
            // real outcome.
            LocalFiles.Status(status);
        }

        private static async Task<object> Connect(string origin, PairRequest request, CancellationToken ct)
        {
            // The token is checked before Work is taken, so a slow network call does not hold up
            // sync passes.
            var email = await api!.VerifyUser(request.AccessToken, request.UserId, ct);
            var now = DateTimeOffset.UtcNow;
            var authorized = new Profile(request.UserId, email, request.Account, now, request.SourceTimezone, request.Fees,
                request.AccessToken, request.RefreshToken, now.AddSeconds(request.ExpiresIn), origin);
            await Work.WaitAsync(ct);
            try
            {
                var profile = AccountProfiles.Add(session?.Profile, authorized);
                Store.Save(profile);
                Use(profile);
            }
            finally { Work.Release(); }
            return await State(origin);
        }

        private static async Task<object> Disconnect(string origin, RemoveRequest request, CancellationToken ct)
        {
            await api!.VerifyUser(request.AccessToken, request.UserId, ct);
            await Work.WaitAsync(ct);
            try
            {
                // RemoveAuthorized refuses a website other than the one that paired, and it
                // returns null once no account is left.
                var rest = AccountProfiles.RemoveAuthorized(session?.Profile ?? throw new InvalidOperationException("Not connected."), origin, request.UserId, request.Account);
                if (rest is not null)
                {
                    Store.Save(rest);
                    Use(rest);
                }
                else
                {
                    // The last account went: nothing is left to sync.
                    File.Delete(LocalFiles.ProfilePath);
                    session = null;
                    status = NotConnected;
                }
            }
            finally { Work.Release(); }
            return await State(origin);
        }

        private static Task<object> State(string origin)
        {
            // Reading session once keeps a Connect or Disconnect that runs at the same time from
            // mixing fields of two sessions in one answer.
            var current = session;
            // A website other than the paired one is told only connected false, so it learns
            // nothing about the profile.
            object state = current is null || current.Profile.WebsiteOrigin != origin
                ? new { connected = false }
                : new
                {
                    connected = true,
                    email = current.Profile.Email,
                    accounts = AccountProfiles.All(current.Profile).Select(a => new { account = a.Account, status = current.AccountStatuses.GetValueOrDefault(a.Account, "Waiting for the first sync.") }),
                    status = Status
                };
            return Task.FromResult(state);
        }
    }
}
