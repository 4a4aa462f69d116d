using OEC.API;
using OEC.Data;

namespace PRILEDEX
{
    public partial class PRILEDEXClass
    {
        /// <summary>
        /// The broker's order state as the COM types name it. A PartiallyFilled order is final: it is
        /// Completed when all of it was filled, else the rest was cancelled.
        /// </summary>
        private static TORLAFENOrderState ToOrderState(OrderState State, Order Order)
        {
            switch (State)
            {
                case OrderState.None: return TORLAFENOrderState.TORLAFENOrderNone;
                case OrderState.Sent: return TORLAFENOrderState.TORLAFENOrderSent;
                case OrderState.Accepted: return TORLAFENOrderState.TORLAFENOrderAccepted;
                case OrderState.Held: return TORLAFENOrderState.TORLAFENOrderHeld;
                case OrderState.Working: return TORLAFENOrderState.TORLAFENOrderWorking;
                case OrderState.Filled: return TORLAFENOrderState.TORLAFENOrderCompleted;
                case OrderState.Cancelled: return TORLAFENOrderState.TORLAFENOrderCancelled;
                case OrderState.Rejected: return TORLAFENOrderState.TORLAFENOrderRejected;
                case OrderState.PartiallyFilled:
                    return Order.Quantity == Order.Fills.TotalQuantity ? TORLAFENOrderState.TORLAFENOrderCompleted : TORLAFENOrderState.TORLAFENOrderCancelled;
                default: return TORLAFENOrderState.TORLAFENOrderUnknown;
            }
        }

        /// <summary>
        /// Raises OnOrderState with the order's base data, both states and the text. A final state
        /// takes the order out of the maps, so SendCompleteStatus sends no second final state;
        /// SendCompleteStatus takes out the orders it completes itself.
        /// </summary>
        private void OnNewOrderState(ref Order Order, OEC.API.Version Ver, OrderState NewState, OrderState OldState, string Text)
        {
            TORLAFENOrderStateEvent ose = new TORLAFENOrderStateEvent();
            if (!GetManualOrderBaseData(ref Order, Ver, ref ose.m_BaseData))
                return;
            ose.m_OrderState = ToOrderState(NewState, Order);
            ose.m_OldOrderState = ToOrderState(OldState, Order);
            ose.m_Text = Text;
            if (null != this.OnOrderStateEvent)
                this.OnOrderStateEvent(ose);

            switch (ose.m_OrderState)
            {
                case TORLAFENOrderState.TORLAFENOrderCompleted:
                case TORLAFENOrderState.TORLAFENOrderCancelled:
                case TORLAFENOrderState.TORLAFENOrderRejected:
                    CIntOrderInfo intInfo = (CIntOrderInfo)IntOrderIDList[Order];
                    if (!intInfo.m_CompleteStatus)
                    {
                        IntOrderIDList.Remove(Order);
                        IntOrderList.Remove(intInfo.m_IntOrderID);
                    }
                    break;
            }
        }
    }
}
