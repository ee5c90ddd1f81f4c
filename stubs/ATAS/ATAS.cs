// Stand-in for the ATAS trading platform's API, the host program that loads the indicator; no
// registry serves it. It holds only what src/Landedex/Capture.cs uses, plus the public calls through
// which the platform drives an indicator (Initialize, NewMyTrade, Dispose).
namespace ATAS.DataFeedsCore
{
    public enum OrderDirections { Buy, Sell }

    public class Security
    {
        public string SecurityId { get; set; } = "";
        public string Code { get; set; } = "";
        public decimal TickSize { get; set; }
        public decimal TickCost { get; set; }
    }

    public class Portfolio
    {
        public string AccountID { get; set; } = "";
    }

    public class MyTrade
    {
        public string Id { get; set; } = "";
        public string? AccountID { get; set; }
        public string? SecurityId { get; set; }
        public OrderDirections OrderDirection { get; set; }
        public decimal Price { get; set; }
        public decimal Volume { get; set; }
        public DateTime Time { get; set; }
        public decimal? Commission { get; set; }
        public Security Security { get; set; } = new();
        public Portfolio Portfolio { get; set; } = new();
    }
}

namespace ATAS.Indicators
{
    using ATAS.DataFeedsCore;

    public abstract class Indicator
    {
        protected Indicator(bool useCandles) { }

        public void Initialize() => OnInitialize();
        public void NewMyTrade(MyTrade trade) => OnNewMyTrade(trade);
        public void Dispose() => OnDispose();

        protected virtual void OnInitialize() { }
        protected virtual void OnDispose() { }
        protected virtual void OnNewMyTrade(MyTrade trade) { }
        protected abstract void OnCalculate(int bar, decimal value);
    }
}
