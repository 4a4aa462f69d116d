/*
 * Holds an immutable snapshot of one account's money figures: balance, available funds, amount
 * available to withdraw, unrealised profit and loss, and margin. It is filled from raw values or
 * from an API AccountStateEvent. MarginPrcnt derives a percentage from the stored values. The
 * account id drives ID and ordering. Equality and hashing compare every figure, so two snapshots
 * of the same account are equal only when all six values match.
 */
using System;
using Com.Lmax.Api.Account;

namespace LMAX.Common
{
    /// <summary>
    /// account balance
    /// </summary>
    [Serializable]
    public sealed class AccountBalance : IEntity<AccountBalance>, ICloneable<AccountBalance>, ICloneable
    {
        readonly long m_accountId;
        readonly Decimal m_balance;
        readonly Decimal m_availableFunds;
        readonly Decimal m_availableToWithdraw;
        readonly Decimal m_unrealisedProfitAndLoss;
        readonly Decimal m_margin;

        /// <summary>
        /// Argument order is id, balance, available funds, available to withdraw, unrealised
        /// P&amp;L, margin; Clone passes the fields in this same order.
        /// </summary>
        public AccountBalance(Int64 m_accountId, Decimal m_balance, Decimal m_availableFunds, Decimal m_availableToWithdraw, Decimal m_unrealisedProfitAndLoss, Decimal m_margin)
        {
            this.m_accountId = m_accountId;
            this.m_balance = m_balance;
            this.m_availableFunds = m_availableFunds;
            this.m_availableToWithdraw = m_availableToWithdraw;
            this.m_unrealisedProfitAndLoss = m_unrealisedProfitAndLoss;
            this.m_margin = m_margin;
        }

        /// <summary>
        /// Leaves every value at 0, so MarginPrcnt takes its zero-margin branch and returns 0.
        /// </summary>
        public AccountBalance ()
        {
        }

        /// <summary>
        /// Copies the six values from the event; AvailableFunds is later exposed as
        /// Available2Trade.
        /// </summary>
        public AccountBalance ( AccountStateEvent accountState )
        {
            m_accountId = accountState.AccountId;
            m_balance = accountState.Balance;
            m_availableFunds = accountState.AvailableFunds;
            m_availableToWithdraw = accountState.AvailableToWithdraw;
            m_unrealisedProfitAndLoss = accountState.UnrealisedProfitAndLoss;
            m_margin = accountState.Margin;
        }

        public Decimal Margin
        {
            get
            {
                return m_margin;
            }
        }

        /// <summary>
        /// the account's Margin (as a percentage)
        /// </summary>
        public Decimal MarginPrcnt
        {
            get
            {
                // Equity (balance plus unrealised P&L) divided by margin, times 100. Zero margin
                // returns 0 instead of letting decimal division throw DivideByZeroException.
                // Example: balance 1000, unrealised 200, margin 600 gives 1200 / 600 * 100 = 200.
                return new Decimal( 0 ) == Margin ?
new Decimal(0) : ( Balance + UnrealisedProfitAndLoss ) / Margin * new Decimal( 100 );
            }
        }

        /// <summary>
        /// the total unrealised profit and loss on open positions and working orders
        /// </summary>
        public Decimal UnrealisedProfitAndLoss
        {
            get
            {
                return m_unrealisedProfitAndLoss;
            }
        }

        /// <summary>
        /// the total amount available to withdraw
        /// </summary>
        public Decimal AvailableToWithdraw
        {
            get
            {
                return m_availableToWithdraw;
            }
        }

        /// <summary>
        /// funds available to trade
        /// </summary>
        public Decimal Available2Trade
        {
            get
            {
                return m_availableFunds;
            }
        }

        /// <summary>
        /// total cash amount in the account
        /// </summary>
        public Decimal Balance
        {
            get
            {
                return m_balance;
            }
        }

        /// <summary>
        /// the account ID
        /// </summary>
        public long AccountId
        {
            get
            {
                return m_accountId;
            }
        }

        #region Implementation of IComparable<AccountBalance>

        public int CompareTo(AccountBalance other)
        {
            // Orders by account id only, while equality compares all six values, so two snapshots
            // of one account compare as 0 but are not Equal.
            return AccountId.CompareTo ( other.AccountId );
        }

        #endregion

        #region Equality members

        /// <summary>
        /// Comes from the account id rather than the figures, so successive balances of the same
        /// account share one ID.
        /// </summary>
        public string ID
        {
            get
            {
                return AccountId.ToString ();
            }
        }

        public bool Equals ( AccountBalance obj )
        {
            if ( ReferenceEquals ( null,obj ) )
                return false;
            if ( ReferenceEquals ( this,obj ) )
                return true;
            // Every field must match; decimal == compares numeric value, so 1.0 and 1.00 count as
            // the same.
            return obj.m_accountId == m_accountId && obj.m_availableFunds == m_availableFunds && obj.m_availableToWithdraw == m_availableToWithdraw && obj.m_balance == m_balance && obj.m_margin == m_margin && obj.m_unrealisedProfitAndLoss == m_unrealisedProfitAndLoss;
        }

        #region ICloneable<AccountBalance> Members

        public AccountBalance Clone()
        {
            return new AccountBalance ( m_accountId, m_balance, m_availableFunds, m_availableToWithdraw, m_unrealisedProfitAndLoss, m_margin );
        }
        #endregion

        public override bool Equals ( object obj )
        {
            if ( ReferenceEquals ( null,obj ) )
                return false;
            if ( ReferenceEquals ( this,obj ) )
                return true;
            if ( obj.GetType () != typeof ( AccountBalance ) )
                return false;
            return Equals ( ( AccountBalance ) obj );
        }

        public override int GetHashCode ()
        {
            unchecked
            {
                // Mixes the fields in the same order as Equals, using multiply by 397 and XOR;
                // unchecked lets the product wrap.
                int hashCode = m_accountId.GetHashCode ();
                hashCode = ( hashCode * 397 ) ^ m_availableFunds.GetHashCode ();
                hashCode = ( hashCode * 397 ) ^ m_availableToWithdraw.GetHashCode ();
                hashCode = ( hashCode * 397 ) ^ m_balance.GetHashCode ();
                hashCode = ( hashCode * 397 ) ^ m_margin.GetHashCode ();
                hashCode = ( hashCode * 397 ) ^ m_unrealisedProfitAndLoss.GetHashCode ();
                return hashCode;
            }
        }

        object ICloneable.Clone ()
        {
            return Clone();
        }


        public static bool operator ==( AccountBalance left,AccountBalance right )
        {
            // Null-aware through static object.Equals: two nulls are equal, and one null is
            // unequal to any instance.
            return Equals ( left,right );
        }

        public static bool operator !=( AccountBalance left,AccountBalance right )
        {
            return !Equals ( left,right );
        }

        #endregion


        public override string ToString ()
        {
            // The labels repeat the field names, including their prefix.
            return
                string.Format (
                               "M_accountId: {0}, M_balance: {1}, M_availableFunds: {2}, M_availableToWithdraw: {3}, M_unrealisedProfitAndLoss: {4}, M_margin: {5}",m_accountId,m_balance,m_availableFunds,m_availableToWithdraw,m_unrealisedProfitAndLoss,m_margin );
        }


    }
}
