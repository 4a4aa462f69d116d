// Stand-in replacement for the venue's client library (Com.Lmax.Api): account data.
using System;

namespace Com.Lmax.Api.Account
{
    public sealed class AccountDetails
    {
        public long AccountId { get; set; }
        public string Username { get; set; }
        public string Currency { get; set; }
    }

    public sealed class AccountStateEvent
    {
        public long AccountId { get; set; }
        public decimal Balance { get; set; }
        public decimal AvailableFunds { get; set; }
        public decimal AvailableToWithdraw { get; set; }
        public decimal UnrealisedProfitAndLoss { get; set; }
        public decimal Margin { get; set; }
    }
}
