/*
 * Raised for an unsupported SymbolCategory; for example value 1 gives "Unsupported symbol category
 * Stocks" in the message.
 */
using System;
using System.Runtime.Serialization;
using IxteTo.DataFeeds;

namespace LMAX.Common
{
    [Serializable]
    public class UnsupportedSymbolCategoryException : LMAXException
    {
        public UnsupportedSymbolCategoryException(SymbolCategory category)
            : base(string.Format("Unsupported symbol category {0}", category))
        {
        }

        protected UnsupportedSymbolCategoryException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
