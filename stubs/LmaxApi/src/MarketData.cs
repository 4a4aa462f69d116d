// Stand-in replacement for the venue's client library (Com.Lmax.Api): historic market data requests.
using System;

namespace Com.Lmax.Api.MarketData
{
    public enum Format { CSV }
    public enum Option { BID, ASK }
    public enum Resolution { MINUTE, DAY }

    public interface IHistoricMarketDataRequest
    {
        long InstructionId { get; }
        long InstrumentId { get; }
        DateTime From { get; }
        DateTime To { get; }
    }

    /// <summary>
    /// Top-of-book ticks of one instrument over [from, to].
    /// </summary>
    public class TopOfBookHistoricMarketDataRequest : IHistoricMarketDataRequest
    {
        public TopOfBookHistoricMarketDataRequest(long instructionId, long instrumentId, DateTime from, DateTime to, Format format)
        {
            InstructionId = instructionId;
            InstrumentId = instrumentId;
            From = from;
            To = to;
            Format = format;
        }

        public long InstructionId { get; private set; }
        public long InstrumentId { get; private set; }
        public DateTime From { get; private set; }
        public DateTime To { get; private set; }
        public Format Format { get; private set; }
    }

    /// <summary>
    /// Minute or day aggregates of the asked sides of one instrument over [from, to].
    /// </summary>
    public sealed class AggregateHistoricMarketDataRequest : TopOfBookHistoricMarketDataRequest
    {
        public AggregateHistoricMarketDataRequest(long instructionId, long instrumentId, DateTime from, DateTime to,
                                                  Resolution resolution, Format format, params Option[] options)
            : base(instructionId, instrumentId, from, to, format)
        {
            Resolution = resolution;
            Options = options;
        }

        public Resolution Resolution { get; private set; }
        public Option[] Options { get; private set; }
    }
}
