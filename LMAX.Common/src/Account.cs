/*
 * Holds an immutable trading account record (numeric id, username and currency), built from raw
 * values or copied from an API AccountDetails object. The numeric id is the identity: ID returns
 * it as a string and CompareTo orders by it alone. Equality and hashing use all three fields.
 * Clone copies the fields into a new instance.
 */
using System;
using Com.Lmax.Api.Account;

namespace LMAX.Common
{
    /// <summary>
    /// trading account info
    /// </summary>
    [Serializable]
    public sealed class Account : IEntity<Account>, ICloneable<Account>, ICloneable
    {
        readonly long m_accountId;
        readonly string m_username;
        readonly string m_currency;
        public Account ( Int64 m_accountId,String m_username,String m_currency )
        {
            this.m_accountId = m_accountId;
            this.m_username = m_username;
            this.m_currency = m_currency;
        }

        /// <summary>
        /// Leaves the id at 0 and both strings null; Equals copes with the nulls through static
        /// Equals, and GetHashCode gives them a 0 term.
        /// </summary>
        public Account ()
        {
        }

        /// <summary>
        /// Chains to the value constructor, so a null accountDetails throws while the arguments are
        /// read, before any field is set.
        /// </summary>
        public Account (AccountDetails   accountDetails)
            : this(
                accountDetails.AccountId,accountDetails.Username,accountDetails.Currency
            )
        {
            
        }


        /// <summary>
        /// the currency of this account
        /// </summary>
        public String Currency
        {
            get
            {
                return m_currency;
            }
        }

        /// <summary>
        /// the logged in username
        /// </summary>
        public String Username
        {
            get
            {
                return m_username;
            }
        }

        public long MyID
        {
            get
            {
                return m_accountId;
            }
        }

        #region Implementation of IComparable<Account>

        public int CompareTo(Account other)
        {
            // Compares the account id only, so two accounts that differ only in username or
            // currency compare as 0 even though Equals returns false.
            return MyID.CompareTo ( other.MyID );
        }

        #endregion

        #region Equality members

        public string ID
        {
            get
            {
                return MyID.ToString ();
            }
        }

        public bool Equals ( Account obj )
        {
            if ( ReferenceEquals ( null,obj ) )
                return false;
            if ( ReferenceEquals ( this,obj ) )
                return true;
            return obj.m_accountId == m_accountId && Equals ( obj.m_currency,m_currency ) && Equals ( obj.m_username,m_username );
        }

        public override bool Equals ( object obj )
        {
            if ( ReferenceEquals ( null,obj ) )
                return false;
            if ( ReferenceEquals ( this,obj ) )
                return true;
            if ( obj.GetType () != typeof ( Account ) )
                return false;
            return Equals ( ( Account ) obj );
        }

        public override int GetHashCode ()
        {
            unchecked
            {
                int hashCode = m_accountId.GetHashCode ();
                // Each step multiplies by 397 and XORs in the next field, and a null string adds
                // 0; unchecked lets the multiply wrap instead of throwing on overflow.
                hashCode = ( hashCode * 397 ) ^ ( m_currency != null ? m_currency.GetHashCode () : 0 );
                hashCode = ( hashCode * 397 ) ^ ( m_username != null ? m_username.GetHashCode () : 0 );
                return hashCode;
            }
        }
        object ICloneable.Clone ()
        {
            return Clone ();
        }

        public static bool operator ==( Account left,Account right )
        {
            // Static object.Equals is true for the same reference or two nulls and false when only
            // one side is null; otherwise it calls the Equals override.
            return Equals ( left,right );
        }

        public static bool operator !=( Account left,Account right )
        {
            return !Equals ( left,right );
        }

        #endregion

        #region ICloneable<Account> Members

        public Account Clone()
        {
            // Strings are immutable, so sharing the references still gives an independent copy.
            return new Account (m_accountId, m_username, m_currency);
        }

        #endregion


        public override string ToString ()
        {
            return string.Format ( "AccountId: {0}, Username: {1}, Currency: {2}",m_accountId,m_username,m_currency );
        }
    }
}
