/*
 * Bar flags for position and data source; the inside value is zero, so it sets no bit.
 */
#region using

using System;

#endregion

namespace IxteTo.DataFeeds
{
    /// <summary>
    /// Статус бара
    /// </summary>
    [Flags]
    public enum BarStatus
    {
        eBS_BAR_OPEN = 0X01,
        eBS_BAR_INSIDE = 0X00, 
        eBS_BAR_CLOSE = 0X08,
        eBS_REAL_TIME_DATA = 0X02,
        eBS_HISTORICAL_DATA = 0X04,
    };
}
