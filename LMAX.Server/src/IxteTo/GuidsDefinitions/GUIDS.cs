/*
 * Holds COM identifiers as compile-time string constants, for use in Guid attributes and in code
 * that compares or creates COM types at run time. The names group them as interface identifiers
 * (UUID or GUID in the name) and class identifiers (CLSID). Most values are bare hyphenated GUIDs.
 * The three named MODULE_CLSID are wrapped in braces, and a few use upper-case hex, so plain
 * string comparison against another form of the same GUID will not match; parsing through Guid
 * accepts both. Because these are const, their values are copied into every assembly that uses
 * them, and a change only takes effect after those assemblies are rebuilt.
 */
namespace IxteTo.GuidsDefinitions
{
	public static class GUIDS
	{
		/// <summary>
		/// Each value identifies one COM type and must stay unique within this class. Two constants
		/// with the same value would make the runtime treat two different types as one.
		/// </summary>
		public const string _DEFINE_ITradingCenter_UUID_ = "3820e14e-10af-400b-ad27-32e1e10118fb";

		public const string _DEFINE_ITC_TradeInfo_UUID_				= "501870bd-25bc-4d9f-bed7-38c82c75b5b4";
		public const string _DEFINE_ITC_OrderS_UUID_				= "dda64b2a-ac2c-4e0a-9baa-ad59e83c0370";
		public const string _DEFINE_ITC_Order_UUID_					= "0cb034fc-71c4-4398-a585-98b7e8fc81eb";
		public const string _DEFINE_ITC_StrategyOrder_UUID_			= "8c6e1e00-4131-4963-a13a-633289587534";
		public const string _DEFINE_ITC_StrategyInfo_UUID_			= "0bc0f67d-7aca-4e5f-b41c-934c7a737f71";
		public const string _DEFINE_ITC_Position_UUID_				= "e0e3b84c-b8ca-423d-8151-a06221b15e03";
		public const string _DEFINE_ITC_OpenPositionS_UUID_			= "bcf2a853-29ed-4224-a915-9003cd1d2e21";
		public const string _DEFINE_ITC_ListItemsChanged_UUID_		= "dd2a8d6b-9919-4eb2-9a25-075238bad665";
		public const string _DEFINE_ITC_Log_UUID_					= "d3f6e422-fd91-44fa-a4a5-e6d27949d223";

		public const string _DEFINE_ITC_ItemsChanged_UUID_			= "cad90123-dd26-456e-b1c8-a1c6e0266165";
		public const string _DEFINE_ITC_TradeManagement_UUID_		= "124e6fd4-9b9e-4922-b47c-05f73bab5823";
		public const string _DEFINE_ITC_LogItem_UUID_				= "c35bc7d7-3d50-4c96-b1d1-5599d322b77f";
		public const string _DEFINE_ITC_Clearable_UUID_				= "d8ce1d81-4011-46bd-8eee-cd7b9d20c6bc";
		public const string _DEFINE_ITC_Serializable_UUID_			= "f746d8bb-0063-4e90-ae65-528c3275edaf";
		public const string _DEFINE_ITC_ListLikeFilterContent_UUID_	= "b0aec346-2719-443e-9df1-e767435c4071";
		public const string _DEFINE_ITC_ListLikeFilter_UUID_		= "d28fc9f4-68c1-44b1-b789-c67b76896f14";
		public const string _DEFINE_ITC_DateIntervalFilter_UUID_	= "780e19b0-322e-4959-a511-774e49164c47";
		public const string _DEFINE_ITC_LogFilter_UUID_				= "9fcdb7ef-5746-493a-a954-41ad8a5e7cd1";
		public const string _DEFINE_ITC_OrderSFilter_UUID_			= "1c627b2a-3631-4edb-a27c-df87f674c1dc";
		public const string _DEFINE_ITC_PositionsFilter_UUID_		= "cad1736f-f5d5-48fd-a8b0-3425ab321ae5";

		/// <summary>
		/// CLSID constants name creatable classes rather than interfaces. They are the values to
		/// pass when creating an instance through COM, not when casting to an interface.
		/// </summary>
		public const string _DEFINE_ATCenterProxy_CLSID_					= "5591e3a8-0c1e-42c0-abc5-dfa8ac5dd26b";
		public const string _DEFINE_ITC_Log_CLSID_							= "cde0aab4-7bb3-4ac7-b46e-8992d588a890";
		public const string _DEFINE_ITC_OrderS_CLSID_						= "93ff9fb4-ef32-4c73-ad77-430cda15874c";
		public const string _DEFINE_ITC_OpenPositionS_CLSID_				= "d5f45da2-6ea3-4c78-9ca5-c68098972f4b";
		public const string _DEFINE_ITC_LogList_CLSID_						= "8d228352-6474-4b60-bd51-7ba27c766c4a";
		public const string _DEFINE_ITC_OrderList_CLSID_					= "d10c6061-b4c5-4326-8574-8bb0bc796428";
		public const string _DEFINE_ITC_OpenPositionList_CLSID_				= "ba168483-4b65-4391-98e8-3d3a619bcf6c";
		public const string _DEFINE_ITC_ListLikeStringFilter_CLSID_			= "f2ee1b02-41b6-4bfc-b899-b0c128d36cf2";
		public const string _DEFINE_ITC_ListLikeIntFilter_CLSID_			= "2b803f82-9270-4e77-82f2-ffe324d23a97";
		public const string _DEFINE_ITC_ListLikeMaskFilter_CLSID_			= "ddaf6993-011b-4071-85e3-156d4ceb65f7";
		/// <summary>
		/// This value keeps its braces, unlike the CLSIDs above it, so it cannot be used
		/// interchangeably with them in string form.
		/// </summary>
		public const string _DEFINE_ATCenterProxy_MODULE_CLSID_				= "{27ce3ca3-bc20-46fd-b3c9-7f02bfa9b045}";


		/// <summary>
		/// This block writes some values in upper-case hex. A GUID comparison ignores case, but an
		/// ordinal string comparison does not.
		/// </summary>
		public const string _DEFINE_ITC_AccountItem_UUID_		= "37B961DD-0333-464f-BA17-43F2EBEF0C23";
		public const string _DEFINE_ITC_AccountList_UUID_		= "B33EAF47-DF3F-4623-AA1B-5EAE2DE8001D";
		public const string _DEFINE_ITC_AccountList_CLSID_		= "8D24F1FD-B13F-453d-937A-6108D6DAB325";
		public const string _DEFINE_ITC_ItemContent_UUID_		= "6406ADCD-D261-48f7-B91A-D76044650D3D";
		public const string _DEFINE_ITC_ManualTrading_UUID_		= "a1eb2330-3c56-4d4e-a521-9d30ecf1bf13";
		/// <summary>
		/// Several constants from here on lack the _UUID_ or _GUID_ suffix their neighbours carry.
		/// Callers refer to them by these exact names, so renaming one breaks every reference to
		/// it.
		/// </summary>
		public const string _DEFINE_ITC_TradingProfile			= "6940db63-d322-4a70-9a3d-626ab6454a6d";
		public const string _DEFINE_ITC_TradingProfileDataChange= "8ddd56d3-7071-438e-bc8b-9c7a1c3fe0f7";

		public const string _DEFINE_ITC_TradingProfileS			= "211384cc-f578-47d6-9dcd-e05188fc6db6";
		public const string _DEFINE_ITC_TradingInfoContext_UUID_= "4a3f5c79-598f-40e9-b608-82555cb6b828";

		public const string _DEFINE_ITC_ATMTrading_UUID_				= "58c6f087-93c8-44f3-8260-51f88d31c9fd";
		public const string _DEFINE_ITC_ATMTradingDataChange			= "321bb013-2dc2-4c0c-8cad-022bc39fd8fb";
		public const string _DEFINE_ITC_ATMTradingContext_UUID_			= "d9cc2691-8558-4c77-889c-9444101dd5b1";
		public const string _DEFINE_ITC_PauseAAState_UUID_				= "b2023474-0fbe-479d-b24b-c3f3f78a361a";

		public const string _DEFINE_ITC_ManualTradingInfoA_UUID_= "e589c99f-b967-4432-a059-51fb69c64eb4";
		public const string _DEFINE_ITC_ManualTradingInfoH_UUID_= "e789c515-90a5-4819-bd48-60f34bc3d2e1";
		public const string _DEFINE_ITC_ManualTradingInfo_UUID_	= "fe34c399-0d40-43b4-8dad-25a374942b34";

		public const string _DEFINE_ITC_CommandsFactory_UUID_					= "50568e04-a85f-4c65-8640-28f61ede6c45";
		public const string _DEFINE_ITC_Command_UUID_							= "99c16d3a-8696-48b0-b023-e6b2f7a79caa";
		public const string _DEFINE_ITC_CommandChanged_UUID_					= "e8fb1048-db1a-48f0-afd5-3af81eb5de22";
		public const string _DEFINE_ITC_OrderPriceModifyCommand_UUID_			= "caadc77d-92e9-42e3-8e07-19fa283bac34";
		public const string _DEFINE_ITC_AttachATMStrategyCommand_UUID_			= "bb23a89d-66ba-40d8-b770-43c6d914c91b";

		public const string _DEFINE_ITC_ATMStrategyItem_GUID_			= "0eb2798f-9ef2-4f8c-9178-bddbb961194b";
		public const string _DEFINE_ITC_ATMStrategiesList_GUID_			= "9d26ad65-6c37-49fc-84d8-4a7783e36505";
		public const string _DEFINE_ITC_ATMStrategiesStorage_GUID_		= "c959c2ae-4cd1-4f40-b0cf-89bec5dc8991";
		public const string _DEFINE_ITC_ATMStrategyContext_GUID_		= "ed02c668-3f85-4f86-b499-998649970907";
		public const string _DEFINE_ITC_ATMActiveStrategy_GUID_			= "e3c8d5e6-462f-4dc5-ba38-10cb7fbd8b9f";
		public const string _DEFINE_ITC_ATM_Level_GUID_					= "ca126dbf-be71-4746-af88-2b19f85c5ec3";
		public const string _DEFINE_ITC_ATM_Level2_GUID_				= "479580c3-3d8c-4104-a1f4-ab143d2f92e5";
		public const string _DEFINE_ITC_ATMStrategyStopLoss_GUID_		= "d290e87c-4f14-4010-ad30-61f5458661b9";
		public const string _DEFINE_StopLossOrderParams_GUID_			= "4f0ea805-a8c8-4a4e-b615-28db246681b4";
		public const string _DEFINE_ITC_ATMStrategyProfitTarget_GUID_	= "ee8bb627-705f-4ce3-aa95-8ee6161ac904";
		public const string _DEFINE_ITC_ATMStrategyBreakEven_GUID_		= "c60d0146-bb91-473f-8ffa-99f0cba1d10d";
		public const string _DEFINE_ITC_ATMStrategyBrackets_GUID_		= "94778c92-a1fc-4db1-b233-221e1c1b3d15";
		public const string _DEFINE_ATM_Offset_GUID_					= "eb257c4f-a984-40db-836f-cf57b23a987a";
		public const string _DEFINE_ATM_Quantity_GUID_					= "777df44c-51b0-45b4-9052-a832698fdc0a";
		public const string _DEFINE_ITC_ATMStrategyBracketsLegs_GUID_	= "2a6161ca-3b41-4692-9fcd-d237dfc595f7";
		public const string _DEFINE_ITC_ActiveATMsList_UUID_			= "e10f5de8-c897-47dc-bbc5-ab0fca1696ac";

		public const string _DEFINE_ITC_ATMStrategyTrailingsLegs_GUID_	= "3f8d9172-93ce-4318-8820-1e9ca6a416a7";
		public const string _DEFINE_ITC_ATMStrategyTrailingStop_GUID_	= "9cc37058-4ae8-429c-8e29-d610efc93826";

		public const string _DEFINE_ITC_ActiveATMsList_CLSID_			= "cc505236-e702-4613-852c-4dab57a531f1";
		public const string _DEFINE_ITC_ATMStrategyBreakOut_GUID_		= "521c7aa4-eeb5-4ecc-8a50-68728bc07f40";
		public const string _DEFINE_ITC_ATMStrategyBreakOutFade_GUID_	= "8348ed23-72ba-47f1-af65-db2476854ac7";
		public const string _DEFINE_ITC_ATMStrategyBOutFadeLong_GUID_	= "3eeff5fd-5a23-4569-9cf2-c7a21da69461";
		public const string _DEFINE_ITC_ATMStrategyBOutFadeShort_GUID_	= "e8071da5-7172-4149-8833-74a26cb5d0c0";
		public const string _DEFINE_ITC_ATMStrategyFade_GUID_			= "ff541526-c618-440a-884c-c412e3293b66";

		public const string _DEFINE_ITC_OrderListEx_UUID_		= "b467132f-28d6-40d1-bc4e-4746e54de374";
		public const string _DEFINE_ITC_OrderEx_UUID_			= "d2fcef82-7462-4889-97a0-f385d2b5d6e8";
		public const string _DEFINE_ITC_PositionEx_UUID_		= "11b6226b-810e-4687-8085-1435d66d5eec";

		/// <summary>
		/// This must equal the Guid attribute on ITradingCenterServer. If the two drift apart, code
		/// using this constant and code using the interface will name different COM types.
		/// </summary>
		public const string _DEFINE_ITradingCenterServer_UUID_ = "73974e89-f273-4e94-a54f-08737a389f0f";
		public const string _DEFINE_ITCS_GlobalDataAcceptor_UUID_ = "12509b77-add3-47c3-bab4-52ceb6b5afcf";
		public const string _DEFINE_ITCS_StrategyDataAcceptor_UUID_ = "956049af-abda-4774-b8a0-061bd0f4621f";
		public const string _DEFINE_ITCS_StrategyDataAcceptorsManager_UUID_ = "0e50a2ff-0961-414e-bfea-9d02a11a4dc7";
		public const string _DEFINE_ITCS_DataProviderRequest_UUID_ = "af6c77ee-07e1-4839-91da-7123659ab8b8";
		public const string _DEFINE_ITC_DataChangesReciever_UUID_ = "2d66624b-65bd-40ea-9d60-30022102e297";

		public const string _DEFINE_ITCS_DataProvider_UUID_ = "9d079992-5e04-44e4-9e62-dbfc33f04edc";
		public const string _DEFINE_ITCS_StrategyCommands_UUID_ = "2a76df00-deb5-4d48-9d20-60724c94da38";

		public const string _DEFINE_ITCS_CommandsProvider_UUID_ = "b62c6b05-f385-4cc2-b265-885e35addfa1";

		/// <summary>
		/// This is the class identifier for creating the server object. The interface identifiers
		/// above are what callers cast its instance to.
		/// </summary>
		public const string _DEFINE_TradingCenterServer_CLSID_ = "01971ac4-fe19-4b2a-9a10-8d5c19ab8f3e";
		/// <summary>
		/// This is the second brace-wrapped MODULE_CLSID. Keep the braces if whatever reads it
		/// expects the registry form.
		/// </summary>
		public const string _DEFINE_ATCenterServer_MODULE_CLSID_ = "{1261e932-1f4c-42e8-8cb8-2f894bd6af55}";
		public const string _DEFINE_ITCS_ProfileDataAcceptor_UUID_ = "80D6A0D2-68B8-41f8-B569-E65BF473004B";

		/// <summary>
		/// These constants drop the _DEFINE_ prefix and the trailing underscores. Any lookup that
		/// relies on the naming pattern must treat them separately.
		/// </summary>
		public const string IATOnPTCreator_UUID		= "aa6d274e-5a07-4f52-94bf-7e56f3b2de80";
		public const string IATOnPTAccess_UUID		= "cd533b51-2430-43df-af30-b8572b53e013";
		public const string IATOnPViewSettings_UUID = "f6aea589-a02e-4a93-bb05-b4fff908b665";
		public const string IATOnPViewEventSink_UUID = "ec1f5acf-d73d-4756-aeda-19090d6735ec";
		/// <summary>
		/// This value is written in upper-case hex with a lower-case tail, mixing both styles used
		/// in this class.
		/// </summary>
		public const string IATOnPViewCmd_UUID		= "5A2C2D0E-9C0A-421a-B6C4-840946398A02";

		public const string CATPTViewController_CLSID  = "f766730e-4c4b-44d7-8b9b-a2833b1148fe";

		/// <summary>
		/// This is the third brace-wrapped module identifier.
		/// </summary>
		public const string _DEFINE_MCATOnPTracker_MODULE_CLSID_ = "{e81da71f-25f6-4906-82de-81931a5c396b}";

	}
}
