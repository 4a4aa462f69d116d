// Stand-in replacement for the venue's client library (Com.Lmax.Api): the session surface and
// the requests this project sends through it.
using System;
using System.Collections.Generic;
using Com.Lmax.Api.Account;
using Com.Lmax.Api.MarketData;
using Com.Lmax.Api.Order;
using Com.Lmax.Api.OrderBook;
using Com.Lmax.Api.Position;
using Com.Lmax.Api.Reject;

namespace Com.Lmax.Api
{
    public delegate void OnSuccess();
    public delegate void OnFailure(FailureResponse failureResponse);
    public delegate void OnInstructionResponse(long instructionId);
    public delegate void OnLogin(ISession session);
    public delegate void OnSearchResponse(List<Instrument> instruments, bool hasMoreResults);

    public sealed class FailureResponse
    {
        public FailureResponse(string message, string description)
        {
            Message = message;
            Description = description;
        }

        public string Message { get; private set; }
        public string Description { get; private set; }
    }

    public abstract class SubscriptionRequest
    {
    }

    public interface ISession
    {
        AccountDetails AccountDetails { get; }
        string Id { get; }
        string UserAgent { get; }

        /// <summary>
        /// runs the event stream on the calling thread until Stop
        /// </summary>
        void Start();
        void Stop();
        void Logout(OnSuccess onSuccess, OnFailure onFailure);

        void SearchInstruments(SearchRequest request, OnSearchResponse onResponse, OnFailure onFailure);
        void Subscribe(SubscriptionRequest request, OnSuccess onSuccess, OnFailure onFailure);
        void RequestHistoricMarketData(IHistoricMarketDataRequest request, OnSuccess onSuccess, OnFailure onFailure);
        void RequestAccountState(AccountStateRequest request, OnSuccess onSuccess, OnFailure onFailure);
        void PlaceMarketOrder(MarketOrderSpecification order, OnInstructionResponse onResponse, OnFailure onFailure);
        void PlaceLimitOrder(LimitOrderSpecification order, OnInstructionResponse onResponse, OnFailure onFailure);
        void CancelOrder(CancelOrderRequest request, OnInstructionResponse onResponse, OnFailure onFailure);

        event Action<OrderBookEvent> MarketDataChanged;
        event Action<long, List<Uri>> HistoricMarketDataReceived;
        event Action<Order.Order> OrderChanged;
        event Action<Execution> OrderExecuted;
        event Action<InstructionRejectedEvent> InstructionRejected;
        event Action<AccountStateEvent> AccountStateUpdated;
        event Action<PositionEvent> PositionChanged;
        event Action EventStreamSessionDisconnected;
        event Action<Exception> EventStreamFailed;
    }
}

namespace Com.Lmax.Api.Account
{
    public sealed class AccountStateRequest
    {
    }
}

namespace Com.Lmax.Api.Position
{
    public sealed class PositionSubscriptionRequest : SubscriptionRequest
    {
    }
}

namespace Com.Lmax.Api.OrderBook
{
    /// <summary>
    /// instruments whose name contains the query ("" for all), after the given id
    /// </summary>
    public sealed class SearchRequest
    {
        public SearchRequest(string query, long offsetInstrumentId)
        {
            Query = query;
            OffsetInstrumentId = offsetInstrumentId;
        }

        public string Query { get; private set; }
        public long OffsetInstrumentId { get; private set; }
    }

    public sealed class OrderBookSubscriptionRequest : SubscriptionRequest
    {
        public OrderBookSubscriptionRequest(long instrumentId)
        {
            InstrumentId = instrumentId;
        }

        public long InstrumentId { get; private set; }
    }
}

namespace Com.Lmax.Api.Order
{
    /// <summary>
    /// market order; the quantity is signed, positive for a buy
    /// </summary>
    public class MarketOrderSpecification
    {
        public MarketOrderSpecification(long instructionId, long instrumentId, decimal quantity, TimeInForce timeInForce)
        {
            InstructionId = instructionId;
            InstrumentId = instrumentId;
            Quantity = quantity;
            TimeInForce = timeInForce;
        }

        public long InstructionId { get; private set; }
        public long InstrumentId { get; private set; }
        public decimal Quantity { get; private set; }
        public TimeInForce TimeInForce { get; private set; }
    }

    public sealed class LimitOrderSpecification : MarketOrderSpecification
    {
        public LimitOrderSpecification(long instructionId, long instrumentId, decimal price, decimal quantity, TimeInForce timeInForce)
            : base(instructionId, instrumentId, quantity, timeInForce)
        {
            Price = price;
        }

        public decimal Price { get; private set; }
    }

    public sealed class CancelOrderRequest
    {
        public CancelOrderRequest(long instructionId, long instrumentId, long originalInstructionId)
        {
            InstructionId = instructionId;
            InstrumentId = instrumentId;
            OriginalInstructionId = originalInstructionId;
        }

        public long InstructionId { get; private set; }
        public long InstrumentId { get; private set; }
        public long OriginalInstructionId { get; private set; }
    }
}
