// Stand-in replacement for the venue's client library (Com.Lmax.Api): rejected instructions.
using System;

namespace Com.Lmax.Api.Reject
{
    public sealed class InstructionRejectedEvent
    {
        public long InstructionId { get; set; }
        public long InstrumentId { get; set; }
        public string Reason { get; set; }

        public override string ToString()
        {
            return string.Format("InstructionId: {0}, InstrumentId: {1}, Reason: {2}", InstructionId, InstrumentId, Reason);
        }
    }
}
