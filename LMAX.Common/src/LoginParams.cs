using System;
using Com.Lmax.Api;

namespace LMAX.Common
{
    /// <summary>
    /// contain params to login
    /// </summary>
    [Serializable]
    public sealed class LoginParams : IEquatable<LoginParams>
    {
        /// <summary>
        /// This is one shared instance with public setters, so a change made through Default is
        /// seen by every later caller.
        /// </summary>
        static readonly LoginParams s_defaults = new LoginParams(
                                                                 "https://testapi.lmaxtrader.com",
                                                                 "",
                                                                 "",
                                                                 ProductType.CFD_DEMO
            );

        /// <summary>
        /// Nothing is validated here; null or empty values are kept as given.
        /// </summary>
        public LoginParams ( string url,string userName,string password,ProductType pType )
        {
            this.Url = url;
            this.UserName = userName;
            this.Password = password;
            this.PType = pType;
        }

        /// <summary>
        /// user name used to login
        /// </summary>
        public string UserName
        {
            get;
            set;
        }

        /// <summary>
        /// Password used to login
        /// </summary>
        public string Password
        {
            get;
            set;
        }

        /// <summary>
        /// Url to connect to
        /// </summary>
        public string Url
        {
            get;
            set;
        }

        public ProductType PType
        {
            get;
            set;
        }

        /// <summary>
        /// Joins url, username and product type with no separator and leaves out the password.
        /// Params that differ only by password therefore share a Hash, and so do splits like "ab" +
        /// "c" and "a" + "bc".
        /// </summary>
        public string Hash
        {
            get
            {
                return Url + UserName + PType;
            }
        }

        public static LoginParams Default
        {
            get
            {
                return s_defaults;
            }
        }

        /// <summary>
        /// The password is not checked, so an empty password still counts as full.
        /// </summary>
        public bool IsFull
        {
            get
            {
                return !string.IsNullOrEmpty ( Url )
                       && !string.IsNullOrEmpty ( UserName );
            }
        }

        #region Equality members

        /// <summary>
        /// Indicates whether the current object is equal to another object of the same type.
        /// </summary>
        /// <returns>
        /// true if the current object is equal to the <paramref name="obj"/> parameter; otherwise, false.
        /// </returns>
        /// <param name="obj">An object to compare with this object.</param>
        public bool Equals ( LoginParams obj )
        {
            if ( ReferenceEquals ( null,obj ) )
                return false;
            if ( ReferenceEquals ( this,obj ) )
                return true;
            // Unlike Hash, equality also compares the password.
            return Equals ( obj.Url,Url ) && Equals ( obj.UserName,UserName ) && Equals ( obj.Password,Password ) && Equals ( obj.PType,PType );
        }

        /// <summary>
        /// Determines whether the specified object is equal to the current object.
        /// </summary>
        /// <returns>
        /// true if the specified object  is equal to the current object; otherwise, false.
        /// </returns>
        /// <param name="obj">The object to compare with the current object. </param>
        public override bool Equals ( object obj )
        {
            if ( ReferenceEquals ( null,obj ) )
                return false;
            if ( ReferenceEquals ( this,obj ) )
                return true;
            if ( obj.GetType () != typeof ( LoginParams ) )
                return false;
            return Equals ( ( LoginParams ) obj );
        }

        /// <summary>
        /// Serves as a hash function for a particular type. 
        /// </summary>
        /// <returns>
        /// A hash code for the current <see cref="T:System.Object"/>.
        /// </returns>
        public override int GetHashCode ()
        {
            // Built from settable properties, so changing one after the object is used as a
            // dictionary or set key strands that entry.
            int hashCode = ( Url != null ? Url.GetHashCode () : 0 );
            hashCode = ( hashCode * 397 ) ^ ( UserName != null ? UserName.GetHashCode () : 0 );
            hashCode = ( hashCode * 397 ) ^ ( Password != null ? Password.GetHashCode () : 0 );
            hashCode = ( hashCode * 397 ) ^ PType.GetHashCode ();
            return hashCode;
        }

        public static bool operator ==( LoginParams left,LoginParams right )
        {
            return Equals ( left,right );
        }

        public static bool operator !=( LoginParams left,LoginParams right )
        {
            return !Equals ( left,right );
        }

        #endregion

    }
}
