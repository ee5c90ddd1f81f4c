/*
 * An ATAS indicator that computes nothing per bar and records each fill it receives as one JSON
 * line appended to LocalFiles.FillsPath. The attached flag makes OnInitialize call
 * AutoWorker.Attach only once until OnDispose detaches again. The settings panel shows
 * AutoWorker.Status. A static lock keeps file writes from overlapping, and capture errors are
 * reported to AutoWorker and traced instead of thrown.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using ATAS.DataFeedsCore;
using BrataRa;

namespace Landedex
{
    [DisplayName("Jalbevan Auto Sync")]
    [Display(Name = "Jalbevan Auto Sync", GroupName = "Jalbevan", Description = "Captures and uploads closed trades automatically. Connect from your Jalbevan website. No trading orders are sent.")]
    public sealed class Capture : ATAS.Indicators.Indicator
    {
        /// <summary>
        /// Static, so every Capture instance in the process shares one lock around the fills file
        /// and appended lines cannot interleave.
        /// </summary>
        private static readonly object Gate = new();
        private bool attached;

        [Display(Name = "Connection status", GroupName = "Jalbevan", Order = 1)]
        [ReadOnly(true)]
        public string ConnectionStatus => AutoWorker.Status;

        protected override void OnInitialize()
        {
            base.OnInitialize();
            // A repeated OnInitialize on the same instance would otherwise attach twice while
            // OnDispose detaches once.
            if (attached) return;
            attached = true;
            AutoWorker.Attach();
        }

        protected override void OnDispose()
        {
            if (attached)
            {
                attached = false;
                AutoWorker.Detach();
            }
            base.OnDispose();
        }

        public Capture() : base(true) { }
        protected override void OnCalculate(int bar, decimal value) { }

        protected override void OnNewMyTrade(MyTrade trade)
        {
            base.OnNewMyTrade(trade);
            try
            {
                // Times use the round-trip "O" format, with the DateTime Kind stored separately,
                // and receivedUtc records when the fill arrived here.
                var row = new
                {
                    id = trade.Id,
                    account = trade.AccountID ?? trade.Portfolio?.AccountID,
                    security = trade.SecurityId ?? trade.Security?.SecurityId,
                    symbol = trade.Security?.Code,
                    side = trade.OrderDirection.ToString(),
                    price = trade.Price,
                    quantity = trade.Volume,
                    time = trade.Time.ToString("O"),
                    timeKind = trade.Time.Kind.ToString(),
                    commission = trade.Commission,
                    tickSize = trade.Security?.TickSize,
                    tickCost = trade.Security?.TickCost,
                    receivedUtc = DateTime.UtcNow.ToString("O")
                };
                lock (Gate)
                {
                    // Recreated before each append so a deleted folder does not stop capture; this
                    // does nothing if the folder exists.
                    Directory.CreateDirectory(LocalFiles.Folder);
                    File.AppendAllText(LocalFiles.FillsPath, JsonSerializer.Serialize(row) + "\n");
                }
            }
            catch (Exception ex)
            {
                // The error is swallowed so a failed write never propagates into the platform's
                // trade callback.
                AutoWorker.CaptureFailed();
                Trace.WriteLine("LANDEDEX capture failed: " + ex.Message);
            }
        }
    }
}
