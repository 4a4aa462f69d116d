using System;

namespace LMAX.Common
{
    /// <summary>
    /// request for the order book of an instrument
    /// </summary>
    [Serializable]
    public sealed class DomRequest
    {
        public DomRequest(Instrument instrument)
        {
            Instrument = instrument;
        }

        public Instrument Instrument { get; private set; }
    }
}
