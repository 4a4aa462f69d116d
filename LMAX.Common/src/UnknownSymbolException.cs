/*
 * Raised for a symbol name that is not known; the name is embedded in the message, e.g. "Unknown
 * symbol XYZ".
 */
using System;
using System.Runtime.Serialization;

namespace LMAX.Common
{
    [Serializable]
    public class UnknownSymbolException : LMAXException
    {
        public UnknownSymbolException(string name)
            : base(string.Format("Unknown symbol {0}", name))
        {
        }

        protected UnknownSymbolException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
