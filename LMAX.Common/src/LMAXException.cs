/*
 * Base exception of the LMAX components; the protected constructor lets serialization rebuild it,
 * and the derived exceptions chain to it.
 */
using System;
using System.Runtime.Serialization;

namespace LMAX.Common
{
    /// <summary>
    /// error of the LMAX components
    /// </summary>
    [Serializable]
    public class LMAXException : Exception
    {
        public LMAXException(string message) : base(message)
        {
        }

        public LMAXException(string message, Exception inner) : base(message, inner)
        {
        }

        protected LMAXException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
