using System;

namespace LMAX.Common
{
    /// <summary>
    /// request for real time data of one field of an instrument
    /// </summary>
    [Serializable]
    public class RTDataRequest
    {
        public RTDataRequest(Instrument instrument, FieldType field)
        {
            Instrument = instrument;
            Field = field;
        }

        public Instrument Instrument { get; private set; }
        public FieldType Field { get; private set; }

        public override string ToString()
        {
            return string.Format("Instrument: {0}, Field: {1}", Instrument, Field);
        }
    }
}
