namespace IxteTo.DataFeeds
{
    /// <summary>
    /// price scale codes, from 10000 (A) down to 0.000001 (W)
    /// </summary>
    public enum PriceScaleCodes
    {
        BASECODE_A, BASECODE_B, BASECODE_C, BASECODE_D, BASECODE_E, BASECODE_F,
        BASECODE_G, BASECODE_H, BASECODE_I, BASECODE_J, BASECODE_K, BASECODE_L,
        BASECODE_M, BASECODE_N, BASECODE_O, BASECODE_P, BASECODE_Q, BASECODE_R,
        BASECODE_W,
    }
}
