namespace IxteTo.DataFeeds
{
    /// <summary>
    /// bar resolution; the values are the ones GetResolutions answers
    /// </summary>
    public enum Resolution
    {
        ResolutionTick = 1,
        ResolutionMinute = 2,
        ResolutionHour = 3,
        ResolutionDay = 4,

        eR_TICK = ResolutionTick,
        eR_MINUTE = ResolutionMinute,
        eR_HOUR = ResolutionHour,
        eR_DAY = ResolutionDay,
    }
}
