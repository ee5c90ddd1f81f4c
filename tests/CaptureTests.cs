using System.Net;
using ATAS.DataFeedsCore;
using BrataRa;
using static Landedex.Tests.Setup;

namespace Landedex.Tests;

public class CaptureTests
{
    [Fact]
    public void Execution_is_recorded_with_the_portfolio_and_security_ids()
    {
        var capture = Chart();
        try
        {
            capture.NewMyTrade(Trade("e1", OrderDirections.Sell, 101.25m));
            var fill = Assert.Single(SyncSession.ReadFills(LocalFiles.FillsPath));
            // The time kind is "Utc" because Setup.Trade stamps executions with DateTime.UtcNow.
            Assert.Equal(("e1", "Sim1", "MNQZ6@CME", "MNQZ6", "Sell", 101.25m, "Utc"), (fill.id, fill.account, fill.security, fill.symbol, fill.side, fill.price, fill.timeKind));
        }
        finally { capture.Dispose(); }
    }

    [Fact]
    public void Failed_write_is_shown_in_the_status_and_not_thrown()
    {
        var capture = Chart();
        try
        {
            // A folder at the fills path makes the file write fail, which is the failure the
            // capture must absorb.
            Directory.CreateDirectory(LocalFiles.FillsPath);
            capture.NewMyTrade(Trade("e1", OrderDirections.Buy, 100));
            Assert.Contains("could not be recorded", capture.ConnectionStatus);
        }
        finally { capture.Dispose(); Directory.Delete(LocalFiles.FillsPath); }
    }

    [Fact]
    public void First_chart_starts_the_worker_and_the_last_one_stops_it()
    {
        var first = Chart();
        // Made without Chart, so the data folder is not wiped and this chart joins the worker that
        // is already running.
        var second = new Capture();
        second.Initialize();
        Assert.DoesNotContain("another ATAS window", second.ConnectionStatus);
        first.Dispose();
        // The server still answers after the first chart closes, because one chart remains
        // attached.
        Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Get, "/challenge").StatusCode);
        second.Dispose();
        Assert.EndsWith("Stopped.", second.ConnectionStatus);
        // Once the last chart is gone the port is closed, so the request fails to connect instead
        // of getting an HTTP error.
        Assert.Throws<HttpRequestException>(() => Send(HttpMethod.Get, "/challenge"));
    }

    [Fact]
    public void Second_ATAS_instance_starts_no_worker()
    {
        Directory.CreateDirectory(LocalFiles.Folder);
        // Holding the lock here makes this process look like another ATAS window to Attach.
        using (LocalFiles.AcquireLock())
        {
            var capture = new Capture();
            capture.Initialize();
            Assert.Contains("another ATAS window", capture.ConnectionStatus);
            Assert.Throws<HttpRequestException>(() => Send(HttpMethod.Get, "/challenge"));
            capture.Dispose();
        }
    }

    [Fact]
    public void Challenge_gives_a_nonce_to_an_https_website_only()
    {
        var capture = Chart();
        try
        {
            // A nonce is 64 uppercase hexadecimal characters.
            Assert.Matches("^[0-9A-F]{64}$", Nonce());
            Assert.Equal(HttpStatusCode.Forbidden, Send(HttpMethod.Get, "/challenge", origin: "http://journal.example").StatusCode);
            // The right origin sent with a Host header of localhost is still refused.
            var otherHost = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{AutoWorker.Port}/challenge") { Headers = { Host = "localhost", } };
            otherHost.Headers.Add("Origin", Origin);
            Assert.Equal(HttpStatusCode.Forbidden, Http.Send(otherHost).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Get, "/nothing").StatusCode);
        }
        finally { capture.Dispose(); }
    }
}
