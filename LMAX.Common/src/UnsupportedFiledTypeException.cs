/*
 * Raised for an unsupported FieldType; the message shows the enum name, or the number for a value
 * with no name.
 */
using System;
using System.Runtime.Serialization;

namespace LMAX.Common
{
    [Serializable]
    public class UnsupportedFiledTypeException : LMAXException
    {
        public UnsupportedFiledTypeException(FieldType field)
            : base(string.Format("Unsupported field type {0}", field))
        {
        }

        protected UnsupportedFiledTypeException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
