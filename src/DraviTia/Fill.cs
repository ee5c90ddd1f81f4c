namespace DraviTia;

/// <summary>A completed execution.</summary>
public record Fill(
    string id,
    string account,
    string security,
    string symbol,
    string side,
    decimal price,
    decimal quantity,
    string time,
    string timeKind,
    decimal? commission,
    decimal? tickSize,
    decimal? tickCost,
    string receivedUtc);
