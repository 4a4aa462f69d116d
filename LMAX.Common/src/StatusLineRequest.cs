using System;

namespace LMAX.Common
{
    /// <summary>
    /// request for the status line of an instrument
    /// </summary>
    [Serializable]
    public sealed class StatusLineRequest
    {
        public StatusLineRequest(Instrument instrument)
        {
            Instrument = instrument;
        }

        public Instrument Instrument { get; private set; }
    }
}
