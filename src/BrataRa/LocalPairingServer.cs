/*
 * Runs a loopback-only HTTP/1.1 server that lets an https web page pair accounts with the local
 * app through caller-supplied delegates. A page first GETs /challenge to get a nonce bound to its
 * origin, then sends that nonce in the X-Landedex-Pairing header. GET /status checks the nonce
 * without spending it, while POST /connect and /disconnect spend it, validate a JSON body and hand
 * it to the delegates. PairingNonces is the shared state, guarded by a lock, and at most four
 * connections are served at once. Start must run before anything is accepted, and DisposeAsync
 * stops the accept loop.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BrataRa;

/// <summary>
/// Holds at most 32 nonces, each tied to the origin it was issued to and valid for five minutes.
/// </summary>
public sealed class PairingNonces{
    private readonly Dictionary<string,(string Origin,DateTimeOffset Expires)> entries=[];
    private readonly object gate=new();
    public string Issue(string origin){
        lock(gate){
            foreach(var key in entries.Where(x=>x.Value.Expires<DateTimeOffset.UtcNow).Select(x=>x.Key).ToList())entries.Remove(key);
            // Expired entries are purged first, so an entry is evicted only when 32 live nonces
            // exist; the one dropped is whichever the dictionary enumerates first.
            if(entries.Count>=32)entries.Remove(entries.First().Key);
            // 32 random bytes give a 64-character hex nonce.
            var value=Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            entries[value]=(origin,DateTimeOffset.UtcNow.AddMinutes(5));
            return value;
        }
    }
    /// <summary>
    /// Remove is the last condition, so a nonce is spent only after the origin and expiry checks
    /// pass, and a second consuming check of it fails.
    /// </summary>
    public bool Check(string? nonce,string origin,bool consume){
        lock(gate)return nonce is not null&&entries.TryGetValue(nonce,out var value)&&value.Origin==origin&&value.Expires>=DateTimeOffset.UtcNow&&(!consume||entries.Remove(nonce));
    }
}

public sealed class LocalPairingServer:IAsyncDisposable{
    private readonly TcpListener listener;
    private readonly PairingNonces nonces=new();
    private readonly CancellationTokenSource stop=new();
    /// <summary>
    /// Four serving slots; a connection that finds none free is closed at once rather than queued.
    /// </summary>
    private readonly SemaphoreSlim slots=new(4);
    private Task? loop;
    public LocalPairingServer(int port,Func<string,PairRequest,CancellationToken,Task<object>> connect,Func<string,Task<object>> status,Func<string,RemoveRequest,CancellationToken,Task<object>>? remove=null){
        Port=port;Connect=connect;Status=status;Remove=remove;listener=new(IPAddress.Loopback,Port);
    }
    private int Port;
    private Func<string,PairRequest,CancellationToken,Task<object>> Connect;
    private Func<string,Task<object>> Status;
    private Func<string,RemoveRequest,CancellationToken,Task<object>>? Remove;
    /// <summary>
    /// ExclusiveAddressUse has to be set before Start binds the socket.
    /// </summary>
    public void Start(){listener.Server.ExclusiveAddressUse=true;listener.Start(4);loop=Accept();}
    public static bool ValidOrigin(string? origin){
        return origin is not null&&origin.Length<256&&Uri.TryCreate(origin,UriKind.Absolute,out var uri)&&uri.Scheme=="https"&&string.IsNullOrEmpty(uri.UserInfo)&&uri.GetLeftPart(UriPartial.Authority)==origin;
    }
    private async Task Accept(){
        while(!stop.IsCancellationRequested){
            try{var client=await listener.AcceptTcpClientAsync(stop.Token);if(!await slots.WaitAsync(0,stop.Token)){client.Dispose();continue;}_=ServeAndRelease(client);}
            catch(OperationCanceledException){break;}catch(SocketException) when(stop.IsCancellationRequested){break;}
        }
    }
    /// <summary>
    /// All errors of one connection end here, and the finally always returns its slot.
    /// </summary>
    private async Task ServeAndRelease(TcpClient client){try{await Serve(client);}catch{}finally{client.Dispose();slots.Release();}}
    private async Task Serve(TcpClient client){
        // Header reading gets ten seconds and is also cancelled when the server stops.
        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(stop.Token);timeout.CancelAfter(TimeSpan.FromSeconds(10));var ct=timeout.Token;using var stream=client.GetStream();
        var bytes=new List<byte>();var one=new byte[1];
        // Reads one byte at a time up to CRLFCRLF so no body byte is consumed early; a peer that
        // closes first gets no reply.
        while(bytes.Count<8192){if(await stream.ReadAsync(one,ct)==0)return;bytes.Add(one[0]);int n=bytes.Count;if(n>=4&&bytes[n-4]==13&&bytes[n-3]==10&&bytes[n-2]==13&&bytes[n-1]==10)break;}
        // A header block of exactly 8192 bytes is rejected too, even if it ended with the
        // terminator.
        if(bytes.Count>=8192){await Reply(stream,431,null,new{error="Headers too large"},ct);return;}
        var lines=Encoding.ASCII.GetString(bytes.ToArray()).Split("\r\n");var parts=lines[0].Split(' ');var headers=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        // A line with no colon, a leading colon or a repeated header name (case-insensitive) is
        // rejected.
        foreach(var kv in lines.Skip(1).Where(x=>x.Length>0)){int i=kv.IndexOf(':');if(i<=0||!headers.TryAdd(kv[..i].Trim(),kv[(i+1)..].Trim())){await Reply(stream,400,null,new{error="Invalid headers"},ct);return;}}
        // Replies up to this point carry no CORS headers, so a browser page cannot read them.
        if(parts.Length!=3||parts[2]!="HTTP/1.1"||headers.GetValueOrDefault("Host")!=$"127.0.0.1:{Port}"||!ValidOrigin(headers.GetValueOrDefault("Origin"))){await Reply(stream,403,null,new{error="Origin or host rejected"},ct);return;}
        var origin=headers["Origin"];
        var method=parts[0];var path=parts[1];if(path is not("/challenge" or "/connect" or "/status" or "/disconnect")){await Reply(stream,404,origin,new{error="Unknown route"},ct);return;}
        if(headers.ContainsKey("Transfer-Encoding")){await Reply(stream,400,origin,new{error="Unsupported body encoding"},ct);return;}
        // Preflight is answered on any known route before any nonce check.
        if(method=="OPTIONS"){await Reply(stream,204,origin,null,ct);return;}
        if(method=="GET"&&path=="/challenge"){await Reply(stream,200,origin,new{version="0.6",nonce=nonces.Issue(origin)},ct);return;}
        // Status leaves the nonce unspent, so it can be polled until the nonce expires.
        if(method=="GET"&&path=="/status"){if(!nonces.Check(headers.GetValueOrDefault("X-Landedex-Pairing"),origin,false)){await Reply(stream,403,origin,new{error="Pairing challenge expired"},ct);return;}await Reply(stream,200,origin,await Status(origin),ct);return;}
        if(method!="POST"||path is not("/connect" or "/disconnect")){await Reply(stream,405,origin,new{error="Method not allowed"},ct);return;}
        if(!headers.GetValueOrDefault("Content-Type","").StartsWith("application/json",StringComparison.OrdinalIgnoreCase)||!int.TryParse(headers.GetValueOrDefault("Content-Length"),out var size)||size<=0||size>32768){await Reply(stream,400,origin,new{error="Invalid JSON body size or content type"},ct);return;}
        // The nonce is spent before the body is read, so a malformed body still uses it up.
        if(!nonces.Check(headers.GetValueOrDefault("X-Landedex-Pairing"),origin,true)){await Reply(stream,403,origin,new{error="Pairing challenge expired or already used"},ct);return;}
        var body=new byte[size];
        // CancelAfter restarts the timer, giving the delegates 120 seconds from now.
        await stream.ReadExactlyAsync(body,ct);timeout.CancelAfter(TimeSpan.FromSeconds(120));
        try{
        try{
            if(path=="/disconnect"){
                // Every failure throws so the shared catch below sends the generic 400.
                if(Remove is null)throw new Exception();var removal=JsonSerializer.Deserialize<RemoveRequest>(body,LocalFiles.Json)??throw new Exception();
                if(string.IsNullOrWhiteSpace(removal.Account)||removal.Account.Length>120||removal.Account.Any(char.IsControl)||string.IsNullOrWhiteSpace(removal.UserId)||removal.UserId.Length>80||removal.AccessToken.Length is<20 or>12000)throw new Exception();
                await Reply(stream,200,origin,await Remove(origin,removal,ct),ct);
                return;
            }
            var request=JsonSerializer.Deserialize<PairRequest>(body,LocalFiles.Json)??throw new Exception();
            // Unlike removal, UserId may be empty; a null fee value passes the range pattern, and
            // fee keys are limited to MNQ and MGC.
            if(!request.FlatConfirmed||string.IsNullOrWhiteSpace(request.Account)||request.Account.Length>120||request.Account.Any(char.IsControl)||request.UserId.Length>80||request.AccessToken.Length is<20 or>12000||request.RefreshToken.Length is<1 or>2048||request.ExpiresIn is<1 or>86400||request.Fees is null||request.Fees.Count>8||request.Fees.Any(x=>x.Value is<0 or>1000)||request.Fees.Keys.Any(x=>x is not("MNQ"or"MGC")))throw new Exception();
            // Only for the exception: an unknown timezone id becomes a 400.
            TimeZoneInfo.FindSystemTimeZoneById(request.SourceTimezone);
            await Reply(stream,200,origin,await Connect(origin,request,ct),ct);
        }catch(OperationCanceledException) when(ct.IsCancellationRequested){throw;}catch{await Reply(stream,400,origin,new{error=path=="/disconnect"?"Account was not removed. Make sure it belongs to this Tradovel login, approve the prompt in ATAS, and try again.":"Connection was not saved. Confirm the account is flat, approve the ATAS prompt, and try again."},ct);}
        }finally{CryptographicOperations.ZeroMemory(body);}
    }
    private static async Task Reply(Stream stream,int code,string? origin,object? data,CancellationToken ct){
        var body=data is null?Array.Empty<byte>():JsonSerializer.SerializeToUtf8Bytes(data);
        // CORS headers echo only an origin that already passed ValidOrigin.
        var cors=origin is null?"":$"Access-Control-Allow-Origin: {origin}\r\nVary: Origin\r\nAccess-Control-Allow-Methods: GET, POST, OPTIONS\r\nAccess-Control-Allow-Headers: Content-Type, X-Landedex-Pairing\r\nAccess-Control-Allow-Private-Network: true\r\n";
        // Each connection carries a single response and is then closed.
        var header=$"HTTP/1.1 {code} Response\r\nContent-Type: application/json\r\nContent-Length: {body.Length}\r\nCache-Control: no-store\r\nConnection: close\r\nX-Content-Type-Options: nosniff\r\n{cors}\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(header),ct);if(body.Length!=0)await stream.WriteAsync(body,ct);
    }
    /// <summary>
    /// Cancellation also reaches in-flight requests through their linked tokens, but they are not
    /// awaited.
    /// </summary>
    public async ValueTask DisposeAsync(){stop.Cancel();listener.Stop();if(loop is not null)try{await loop;}catch{}}
}
