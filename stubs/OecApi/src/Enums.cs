// Stand-in replacement for the broker's client library (OEC.*): the enumerations this project
// uses, the setting and failure kinds of the connection, and the parameter-only types.
using System;

namespace OEC.Data
{
    public enum OrderSide { Buy, Sell, PreOpenBuy }
    public enum OrderType { Market = 0, Limit = 1, Stop = 2, StopLimit = 3 }
    public enum OrderFlags { DAY = 0, GTC = 1, FOK = 2, IOC = 3, AON = 4 }
    /// <summary>PartiallyFilled is final: the rest of the order was cancelled</summary>
    public enum OrderState { None, Sent, Accepted, Held, Working, Filled, Cancelled, Rejected, PartiallyFilled }

    [Flags]
    public enum OrderParts { None = 0, Account = 1, Contract = 2, Quantity = 4, Price = 8 }

    public enum CommandType { Add, Modify, Cancel }
    /// <summary>Result: the command ended with a rejection text</summary>
    public enum CommandState { Sent, Executed, Failure, Result }
    public enum ContractKind { Future, Option, Forex, Equity, Index }
    public enum SubscriptionType { Tick, Bar, History }
    public enum SymbolLookupMode { SearchUppercase }
}

namespace OEC.Communications
{
    public enum FailReason { None, AnotherSessionActive, InvalidUserOrPassword, ServerNotFound }
}

namespace OEC.API.Bases
{
    /// <summary>a user of the broker; only passed along</summary>
    public sealed class User
    {
    }

    /// <summary>a currency of an account balance</summary>
    public sealed class Currency
    {
        public string Name { get; set; }
    }
}
