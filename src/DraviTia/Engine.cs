/*
 * Groups fills into completed round-trip trades for each instrument using average-price
 * accounting. Build keeps one account's fills, orders them by their UTC time from Time, skips
 * fills before the start time and duplicate fills, and feeds each fill into that instrument's
 * Round. When a round's position returns to zero, a trade dictionary is emitted and the round is
 * reset. Any leftover quantity of the same fill then opens a new round in the opposite direction.
 */
using System.Text;
namespace DraviTia;

/// <summary>Average-price direction round builder with explicit commission reliability.</summary>
public sealed class Round
{
    /// <summary>
    /// Signed quantity: positive while long, negative while short.
    /// </summary>
    public decimal Position;
    public decimal Average;
    /// <summary>
    /// Realized P&amp;L in money, converted from price points using tickCost divided by tickSize.
    /// </summary>
    public decimal Gross;
    public decimal Fees;
    public decimal EntryQuantity;
    public DateTimeOffset Opened;
    /// <summary>
    /// Starts true and becomes false for the rest of the round once any fill without a fee rate is
    /// applied.
    /// </summary>
    public bool FeesKnown = true;
    public string FirstId = "";
    public string Direction = "";
}
public static class Engine
{
    public static List<Dictionary<string, object>> Build(IEnumerable<Fill> input, string account, DateTimeOffset start, TimeZoneInfo sourceZone, decimal? feePerSide)
    {
        List<Dictionary<string, object>> trades = [];
        HashSet<string> seen = [];
        Dictionary<string, Round> rounds = [];
        // Sorting calls Time, so an unparseable or ambiguous timestamp throws before any fill is
        // processed.
        foreach (Fill fill in input.Where(f => f.account == account).OrderBy(f => Time(f, sourceZone)))
        {
            DateTimeOffset timestamp = Time(fill, sourceZone);
            // Fills before the start time are skipped without being recorded as seen. The dedupe
            // key is account, security and id.
            if (timestamp < start || !seen.Add($"{fill.account}|{fill.security}|{fill.id}")) continue;
            if (string.IsNullOrWhiteSpace(fill.id) || string.IsNullOrWhiteSpace(fill.security)) throw new Exception("A fill has no execution ID or instrument. Sync paused.");
            if (fill.quantity <= 0 || fill.tickCost is null or <= 0 || fill.tickSize is null or <= 0) throw new Exception("A fill has invalid quantity or tick value. Sync paused.");
            int direction = fill.side.Equals("Buy", StringComparison.OrdinalIgnoreCase) ? 1 : fill.side.Equals("Sell", StringComparison.OrdinalIgnoreCase) ? -1 : 0;
            if (direction == 0) throw new Exception("Unknown execution direction: " + fill.side);
            if (!rounds.TryGetValue(fill.security, out Round? current)) rounds[fill.security] = current = new Round();
            decimal remaining = fill.quantity;
            // A fixed per-side fee overrides the fill's commission. Otherwise the absolute
            // commission is spread per unit, for example -4.00 on 2 contracts gives 2.00 each.
            decimal? feeEach = feePerSide ?? (fill.commission is null ? null : Math.Abs(fill.commission.Value) / fill.quantity);
            while (remaining > 0)
            {
                // A flat round takes this fill as its opening fill, including the remainder of a
                // fill that just closed the previous round.
                if (current.Position == 0) { current.FirstId = fill.id; current.Direction = direction > 0 ? "Long" : "Short"; current.Opened = timestamp; }
                if (current.Position == 0 || Math.Sign(current.Position) == direction)
                {
                    // Volume-weighted entry price, for example long 1 at 100 then buy 3 at 104
                    // gives (100 + 312) / 4 = 103.
                    current.Average = ((current.Average * Math.Abs(current.Position)) + (fill.price * remaining)) / (Math.Abs(current.Position) + remaining);
                    current.Position += direction * remaining;
                    current.EntryQuantity += remaining;
                    current.Fees += remaining * (feeEach ?? 0);
                    current.FeesKnown &= feeEach.HasValue;
                    remaining = 0;
                    continue;
                }
                decimal closing = Math.Min(Math.Abs(current.Position), remaining);
                // For example, long 4 at average 103 sold at 105 with tickCost 0.5 and tickSize
                // 0.25 gives 2 × 1 × 4 × 2 = 16.
                current.Gross += (fill.price - current.Average) * Math.Sign(current.Position) * closing * (fill.tickCost!.Value / fill.tickSize!.Value);
                current.Fees += closing * (feeEach ?? 0);
                current.FeesKnown &= feeEach.HasValue;
                current.Position += direction * closing;
                remaining -= closing;
                // The position is still open, so remaining is now zero and the loop ends.
                if (current.Position != 0) continue;
                // The id depends only on account, security, opening and closing fill ids and
                // direction, so rebuilding the same fills yields the same trade id.
                string hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes($"{fill.account}|{fill.security}|{current.FirstId}|{fill.id}|{current.Direction}"))).ToLowerInvariant();
                // The date and time fields use this fixed zone regardless of sourceZone. The date
                // is taken from the close and the time from the open.
                TimeZoneInfo local = TimeZoneInfo.FindSystemTimeZoneById("America/Toronto");
                DateTimeOffset localOpen = TimeZoneInfo.ConvertTime(current.Opened, local);
                DateTimeOffset localClose = TimeZoneInfo.ConvertTime(timestamp, local);
                // Net pnl subtracts fees only when they are known; otherwise pnl equals gross and
                // commission is null.
                trades.Add(new() {
                    ["id"] = $"atas-{hash}", ["externalId"] = $"atas-{hash}", ["source"] = "ATAS", ["account"] = fill.account, ["contract"] = fill.symbol,
                    ["symbol"] = fill.symbol.StartsWith("MNQ", StringComparison.OrdinalIgnoreCase) ? "MNQ" : fill.symbol.StartsWith("MGC", StringComparison.OrdinalIgnoreCase) ? "MGC" : fill.symbol,
                    ["direction"] = current.Direction, ["qty"] = current.EntryQuantity.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["date"] = localClose.ToString("yyyy-MM-dd"), ["time"] = localOpen.ToString("HH:mm"), ["closedUtc"] = timestamp.ToString("O"), ["openedUtc"] = current.Opened.ToString("O"),
                    ["pnl"] = Math.Round(current.Gross - (current.FeesKnown ? current.Fees : 0), 2), ["grossPnl"] = current.Gross,
                    ["commission"] = current.FeesKnown ? current.Fees : null, ["commissionKnown"] = current.FeesKnown,
                    ["notes"] = current.FeesKnown ? "ATAS automatic sync · Commission included." : "ATAS automatic sync · GROSS P&L: commission unavailable. Add fees before treating this as net P&L.",
                    ["setup"] = "", ["session"] = "", ["risk"] = "", ["mood"] = "", ["delta"] = "", ["images"] = new Dictionary<string, string>()
                });
                // A fresh round is needed so that any quantity still remaining starts clean in the
                // next loop pass.
                rounds[fill.security] = current = new Round();
            }
        }
        return trades;
    }
    /// <summary>
    /// Converts a fill's time text into an absolute UTC-based DateTimeOffset.
    /// </summary>
    public static DateTimeOffset Time(Fill f, TimeZoneInfo zone)
    {
        // Times marked as UTC, or ending in Z, are parsed with their own offset.
        if (f.timeKind == "Utc" || f.time.EndsWith('Z')) return DateTimeOffset.Parse(f.time);
        // Any offset in the text is discarded, and the wall-clock time is read as local to the
        // given zone.
        DateTime local = DateTime.SpecifyKind(DateTimeOffset.Parse(f.time, System.Globalization.CultureInfo.InvariantCulture).DateTime, DateTimeKind.Unspecified);
        // A repeated hour at fall-back or a skipped hour at spring-forward has no single UTC
        // instant, so the sync stops instead of guessing.
        if (zone.IsAmbiguousTime(local) || zone.IsInvalidTime(local)) throw new Exception("Ambiguous execution timestamp at a daylight-saving transition. Sync paused for review.");
        return new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(local, zone));
    }
}
