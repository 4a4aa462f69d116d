// Stand-in replacement for the broker's client library (OEC.*): contracts, prices, accounts,
// positions and orders as the client library hands them over.
using System;
using System.Collections.Generic;
using System.Linq;
using OEC.Data;

namespace OEC.API
{
    public sealed class Price
    {
        public double LastPrice, AskPrice, BidPrice, OpenPrice, HighPrice, LowPrice, Change, ChangePercent;
        public int LastVol, AskVol, BidVol, TotalVol, OpenInterest;
        public DateTime LastDateTime;
    }

    /// <summary>depth of market, levels best first</summary>
    public sealed class DOM
    {
        public double[] AskLevels = new double[0], BidLevels = new double[0];
        public long[] AskSizes = new long[0], BidSizes = new long[0];
        public string[] AskExchanges = new string[0], BidExchanges = new string[0];
        public DateTime LastUpdate;
    }

    public sealed class Contract
    {
        public string Symbol, BaseSymbol, Name;
        public DateTime ExpirationDate;
        public string Exchange;
        public int PriceFormat;
        public double TickSize, ContractSize;
        public float Strike;
        public bool Put;
        public BaseContract BaseContract;
        public Price CurrentPrice = new Price();
        public DOM DOM = new DOM();

        public override string ToString() { return Symbol; }
    }

    public sealed class BaseContract
    {
        public string Name;
        public ContractKind ContractKind;
        public readonly Dictionary<string, Contract> Contracts = new Dictionary<string, Contract>();

        public override string ToString() { return Name; }
    }

    public sealed class ContractGroup
    {
        public readonly List<BaseContract> BaseContracts = new List<BaseContract>();
    }

    public sealed class ContractList : Dictionary<string, Contract>
    {
    }

    public sealed class SymbolLookupCriteria
    {
        public int DesiredResultCount;
        public string SearchText;
        public SymbolLookupMode Mode;
        public readonly List<ContractKind> ContractKinds = new List<ContractKind>();
    }

    public sealed class Subscription
    {
        public int ID;
        public bool Updatable;
        public Contract Contract;
        public DateTime Start, End;
        public SubscriptionType Type;
    }

    public sealed class Ticks
    {
        public DateTime[] Timestamps;
        public float[] Prices;
        public ushort[] Volumes;
    }

    public sealed class Bar
    {
        public DateTime Timestamp;
        public double Open, High, Low, Close;
        public int Volume;
    }

    public sealed class Fill
    {
        public bool Active;
        public string Comments;
        public double Commission, Price;
        public int Quantity;
        public DateTime Timestamp;
    }

    public sealed class Fills : List<Fill>
    {
        public int TotalQuantity { get { return this.Sum(f => f.Quantity); } }
        public double AvgPrice { get { return 0 == TotalQuantity ? 0 : this.Sum(f => f.Price * f.Quantity) / TotalQuantity; } }
    }

    public sealed class State
    {
        public DateTime Timestamp;
        public string Comments;
        public OrderState OrderState;
    }

    public sealed class States : List<State>
    {
        public State Current { get { return this[Count - 1]; } }
        public IEnumerable<State> Values { get { return this; } }
    }

    /// <summary>an order version's prices</summary>
    public sealed class Version
    {
        public static readonly DateTime MinimumStart = DateTime.MinValue;
        public static readonly DateTime MaximumEnd = DateTime.MaxValue;
        public double Price, Price2;
    }

    public class OrderDraft
    {
        public Account Account;
        public Contract Contract;
        public OrderFlags Flags;
        public OrderSide Side;
        public int Quantity;
        public OrderType Type;
        public DateTime Start, End;
        public double Price, Price2;

        public void ClearExtData()
        {
        }

        public virtual OrderParts GetInvalidParts()
        {
            OrderParts parts = OrderParts.None;
            if (null == Account) parts |= OrderParts.Account;
            if (null == Contract) parts |= OrderParts.Contract;
            if (0 >= Quantity) parts |= OrderParts.Quantity;
            if (OrderType.Market != Type && 0 >= Price) parts |= OrderParts.Price;
            if (OrderType.StopLimit == Type && 0 >= Price2) parts |= OrderParts.Price;
            return parts;
        }
    }

    /// <summary>new quantity, type and prices for a working order</summary>
    public sealed class ModifyOrderDraft : OrderDraft
    {
        internal Order Order;
    }

    public sealed class Order
    {
        public int ID;
        public int TicketNumber;
        public int Quantity;
        public Contract Contract;
        public Account Account;
        public readonly Fills Fills = new Fills();
        public OrderSide Side;
        public OrderType Type;
        public OrderFlags Flags;
        public double Price, Price2;
        public readonly States States = new States();
        internal Order OcoPeer;

        public OrderState CurrentState { get { return 0 == States.Count ? OrderState.None : States.Current.OrderState; } }

        public bool IsFinalState
        {
            get
            {
                switch (CurrentState)
                {
                case OrderState.Filled: case OrderState.Cancelled: case OrderState.Rejected: case OrderState.PartiallyFilled: return true;
                default: return false;
                }
            }
        }

        public override string ToString()
        {
            return string.Format("#{0} {1} {2} {3} {4} @ {5}/{6} {7}", ID, Side, Quantity, Contract, Type, Price, Price2, CurrentState);
        }
    }

    public sealed class Command
    {
        public CommandType Type;
        public CommandState State;
        public string ResultComments;

        public override string ToString() { return string.Format("{0} {1} {2}", Type, State, ResultComments); }
    }

    public sealed class PositionSide
    {
        public int Volume;
        public double Price;
    }

    /// <summary>the open position of an account in a contract</summary>
    public sealed class Position
    {
        public Contract Contract;
        public readonly PositionSide Net = new PositionSide(), Long = new PositionSide(), Short = new PositionSide();
        /// <summary>open trade equity in the account's currency</summary>
        public double CurrencyOTE;
        internal double Cost;
    }

    public sealed class Positions : IEnumerable<Position>
    {
        internal readonly Dictionary<Contract, Position> Items = new Dictionary<Contract, Position>();

        public Position this[Contract c] { get { Position p; Items.TryGetValue(c, out p); return p; } }
        public Position GetOpenPosition(Contract c) { return this[c]; }
        public IEnumerator<Position> GetEnumerator() { return Items.Values.GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public sealed class Balance
    {
        public double NetLiquidatingValue, SettlePnL, OpenPnL;
    }

    public sealed class Account
    {
        public string Name;
        public readonly Positions AvgPositions = new Positions();
        public Positions DetailedPositions { get { return AvgPositions; } }
        public readonly Balance TotalBalance = new Balance();
        internal double Cash;

        public override string ToString() { return Name; }
    }

    public sealed class Accounts : List<Account>
    {
        public Account this[string name] { get { return this.FirstOrDefault(a => a.Name == name); } }
    }

    public sealed class Orders : Dictionary<int, Order>
    {
    }
}
