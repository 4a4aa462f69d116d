/*
 * Converts broker instrument data and field types into the symbol and price-type values the
 * trading platform interface expects. Unknown asset strings or field types raise exceptions rather
 * than falling back to a default.
 */
using System;
using System.Linq;
using ATPluginInterfaceInterop;

namespace LMAX.TradingPlugin
{
    public struct SymbolUtils
    {
        /// <summary>
        /// An helper method to get symbol category.
        /// </summary>
        /// <param name="Asset"></param>
        /// <returns></returns>
        public static MTPA_MCSymbolCategories GetCategoryFromAsset(String Asset)
        {
            // Matching is exact and case-sensitive. A null or unlisted asset falls to the default
            // branch and throws.
            switch (Asset)
            {
                case "COMMODITY":
                // Rate instruments are reported in the commodity category.
                case "RATE":
                    return MTPA_MCSymbolCategories.MC_SYM_COMMODITY;
                case "INDEX":
                    return MTPA_MCSymbolCategories.MC_SYM_INDEX;
                case "CURRENCY":
                    return MTPA_MCSymbolCategories.MC_SYM_FX;
                default:
                    throw new Exception("Unsupported Symbol Category");
            }
        }

        /// <summary>
        /// Returns the Symbol2 response from the Instrument type
        /// </summary>
        /// <param name="instr"></param>
        /// <returns></returns>
        public static MTPA_MCSymbolInfo2 MTPA_MCSymbolInfo2FromInstrument(LMAX.Common.Instrument instr)
        {
            MTPA_MCSymbolInfo2 syminfo2 = new MTPA_MCSymbolInfo2();
            syminfo2.SymbolName = instr.Name;
            syminfo2.SymbolRoot = instr.Root;
            // BigPointValue and PriceScale are converted to double for the interface struct.
            syminfo2.BigPointValue = (double)instr.BigPointValue;
            syminfo2.MinMove = instr.MinMove;
            syminfo2.PriceScale = (double)instr.PriceScale;
            // Option fields are zeroed because these instruments carry no put/call or strike.
            syminfo2.PutOrCall = 0;
            syminfo2.StrikePrice = 0.0;
            // An unsupported asset throws here, so no symbol info is returned for that instrument.
            syminfo2.SymbolCategory = GetCategoryFromAsset(instr.Asset);
            syminfo2.SymbolDescription = instr.Description;
            syminfo2.SymbolExchange = instr.Exchange;
            // The default DateTime (DateTime.MinValue) stands for "no expiry".
            syminfo2.SymbolExpiry = new DateTime();
            syminfo2.UnsupportedFields = MTPA_SymbolFields.SF_ALL; // nothing is supported
            return syminfo2;            
        }

        /// <summary>
        /// convert from FieldType
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static MTPA_RTPriceType MCTickType(LMAX.Common.FieldType type)
        {
            // Maps each quote side to the matching real-time price type.
            switch (type)
            {
                case LMAX.Common.FieldType.ASK:
                    return MTPA_RTPriceType.MC_RT_ASK_TYPE;
                case LMAX.Common.FieldType.BID:
                    return MTPA_RTPriceType.MC_RT_BID_TYPE;
                case LMAX.Common.FieldType.LAST:
                    return MTPA_RTPriceType.MC_RT_LAST_TYPE;
                default:
                    // Any FieldType other than ASK, BID or LAST throws.
                    throw new ArgumentOutOfRangeException("type");
            }
        }

        /// <summary>
        /// Returns a default Symbol2 response for the given name
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static MTPA_MCSymbolInfo2 DefaultMCSymbol(String name)
        {
            // Used when there is no instrument data for a name.
            MTPA_MCSymbolInfo2 syminfo2 = new MTPA_MCSymbolInfo2();

            syminfo2.SymbolName = name;
            syminfo2.SymbolRoot = name;
            // Unit point value, move and scale leave prices unscaled.
            syminfo2.BigPointValue = 1;
            syminfo2.MinMove = 1;
            syminfo2.PriceScale = 1;
            syminfo2.PutOrCall = 0;
            syminfo2.StrikePrice = 0.0;
            // Unknown names are treated as FX, and the exchange is left empty.
            syminfo2.SymbolCategory = MTPA_MCSymbolCategories.MC_SYM_FX;
            syminfo2.SymbolDescription = name;
            syminfo2.SymbolExchange = "";
            syminfo2.SymbolExpiry = new DateTime();
            syminfo2.UnsupportedFields = MTPA_SymbolFields.SF_ALL; // nothing is supported
            return syminfo2;
        }
    }
}
