// Stand-in for the trading host's interop types (ATPluginInterfaceInterop): only the members
// this project uses. The numeric values are this stand-in's own.
namespace ATPluginInterfaceInterop
{
    /// <summary>
    /// Order status as the host shows it. The common types, the plug-in and its order table
    /// spell the same statuses three ways; the aliases make each one value.
    /// </summary>
    public enum MTPA_OrdrsStatus
    {
        orsNotFinalized = 0,
        orsActive = 1,
        MTPA_OrdrsStatusPartiallyFilled = 2,
        MTPA_OrdrsStatusComplete = 3,
        orsCanceled = 4,
        orsRejected = 5,
        MTPA_OrdrsStatusPending = 6,
        MTPA_OrdrsStatusModified = 7,

        MTPA_OrdrsStatus_PendingSend = orsNotFinalized,
        MTPA_OrdrsStatus_Sended = orsActive,
        MTPA_OrdrsStatus_PartFilled = MTPA_OrdrsStatusPartiallyFilled,
        MTPA_OrdrsStatus_Filled = MTPA_OrdrsStatusComplete,
        MTPA_OrdrsStatusCanceled = orsCanceled,
        MTPA_OrdrsStatus_Expired = orsCanceled,
        MTPA_OrdrsStatusRejected = orsRejected,
        MTPA_OrdrsStatus_Rejected = orsRejected,
    }
}
