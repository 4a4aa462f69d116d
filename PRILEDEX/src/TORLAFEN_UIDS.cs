/// <summary>
/// Holds 27 GUID strings as compile-time constants, one per name, each in the 8-4-4-4-12
/// hexadecimal form. The class has no other members and no state, so code elsewhere can only read
/// these values. Because they are const, each value is copied into every place that uses it when
/// that code is compiled.
/// </summary>
internal class TORLAFEN_UIDS {
    /// <summary>
    /// The last group mixes upper- and lower-case hex digits. Guid parsing ignores case, but an
    /// ordinal string comparison against another spelling of this value would not match.
    /// </summary>
    public const string UUID_DEFINE_TypeLib = "E8242A7E-B523-4A1D-A113-ECA9A2106f8C";
    public const string UUID_DEFINE_TORLAFENOrderType = "84d00ea6-08ea-41d5-aa5e-676ecb00fa34";
    public const string UUID_DEFINE_TORLAFENOrderState = "c423d150-e450-4289-bd0b-2b4eb09bff66";
    public const string UUID_DEFINE_TORLAFENOrderTIF = "37263999-94ec-4305-b097-97c55ecc8984";
    public const string UUID_DEFINE_TORLAFENOrderAddParams = "56c8c16d-0923-438e-8eef-340b79d579fd";
    public const string UUID_DEFINE_TORLAFENOrderParams = "171faecd-ebc1-4709-9f69-c1c8edb6f4e3";
    public const string UUID_DEFINE_TORLAFENOrderBaseData = "ddd2e3a0-53b8-4e2f-b9e3-cc979f74b8a7";
    public const string UUID_DEFINE_TORLAFENOrderCollType = "06d1edd6-d6db-47c4-98dc-469a757a3af2";
    public const string UUID_DEFINE_TORLAFENOrderCollParams = "7d88db3e-76af-47a6-a44e-dbc9a5c1e4af";
    public const string UUID_DEFINE_TORLAFENConnectParams = "2348e8fd-9de2-4815-8075-26b9cf6ed1a8";
    public const string UUID_DEFINE_TORLAFENHistoryType = "4144aaa5-993a-46a3-a9b5-aeabb8d9b6f9";
    public const string UUID_DEFINE_TORLAFENHistoryRequestParams = "5d437b88-3666-4a1d-b67b-2798dc6abaa8";
    public const string UUID_DEFINE_OECRTData = "5998326a-5525-422c-8b25-a667a554c22e";
    public const string UUID_DEFINE_TORLAFENDataInfo = "8b5879b4-0570-4f46-88ec-3e922559abf2";
    public const string UUID_DEFINE_TORLAFENTickData = "6741e886-9085-405f-b364-2924c4968e1a";
    public const string UUID_DEFINE_TORLAFENBarData = "52430f57-8009-4e28-94cd-c71374a9d5f4";
    public const string UUID_DEFINE_TORLAFENContractType = "3b2c7183-edd3-40d8-9727-67f2cac1674b";
    public const string UUID_DEFINE_TORLAFENContractData = "1bca2eb0-2897-4a8a-ae4a-fc6878c23ed4";
    public const string UUID_DEFINE_TORLAFENReplayType = "a2abd759-85bf-45ea-9f9f-5357ecd12c71";
    public const string UUID_DEFINE_TORLAFENOrderStateEvent = "f8bd776d-31cb-4085-a4da-b9de8f71ee9a";
    public const string UUID_DEFINE_TORLAFENOrderFill = "c61252fd-390b-41c3-a5b5-0d6468a2b6a9";
    public const string UUID_DEFINE_TORLAFENOrderFilledEvent = "4b81e724-74c1-42bc-ac9e-882ec1c47b5a";
    public const string UUID_DEFINE_TORLAFENOrderConfirmedEvent = "8637967a-6551-4119-a012-83fe68126e39";
    public const string UUID_DEFINE_TORLAFENAvgPositionChangedEvent = "22921088-04ef-4a5f-ab7e-df82e6f67e9b";
    /// <summary>
    /// All 27 values are distinct, so no two names share an identifier. Any new entry needs a fresh
    /// GUID to keep that true.
    /// </summary>
    public const string UUID_DEFINE_API4Interface = "4e0dd4e5-8037-450a-9d18-6484c57ec955";
    public const string UUID_DEFINE_API4Events = "a269e435-15c0-44e3-8dff-7719b7628e88";
    /// <summary>
    /// This name takes a CLSID prefix rather than UUID, yet its value has the same GUID form as the
    /// rest.
    /// </summary>
    public const string CLSID_DEFINE_APIClass = "b2863da1-51c2-47bb-b6be-c78ce6bb2788";
}
