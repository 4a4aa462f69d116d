/*
 * Groups the trading collections (positions, accounts, balances, orders) behind one object and
 * sends order placement and cancellation to the session. PlaceOrder records the order locally
 * under a new request ID, then sends a limit or market order. An LMAXException, including one for
 * an unsupported category, queues removal of the local entry. The returned string combines the
 * order ID with the instrument ID, and CancelOrder splits such a string back into both to build
 * the cancel request.
 */
using System;
using System.Collections.Generic;
using Com.Lmax.Api;
using Com.Lmax.Api.Order;
using LMAX.Common;
using Com.Lmax.Api.Reject;

namespace LMAX.Server
{
    internal sealed class Trading : LMAX.Common.Utils.MarshalByRefObjectInfiniteLifeTime, ITrading, ITradingData, IDisposable
    {
        private readonly    ICore           m_ctx;
        readonly            Positions       m_positions;
        readonly            Accounts        m_accounts;
        readonly            AccountBalances m_account_balances;
        readonly            Orders          m_orders;
        volatile            bool            disposed = false;

        public Trading(ICore m_ctx)
        {
            this.m_ctx  = m_ctx;
            // All four collections subscribe to the same ICore events in their constructors and
            // are disposed together in Dispose.
            m_positions = new Positions(m_ctx);
            m_accounts  = new Accounts(m_ctx);
            m_account_balances = new AccountBalances(m_ctx);
            m_orders    = new Orders(m_ctx);
        }

        public string PlaceOrder(OrderPlaceParams _params)
        {
           // Drawn before the switch so that the same ID is used for the local entry, the request
           // and the returned string.
           long _order_id = Utils.RequestIDGen;
           try
           {
               switch (_params.Category)
               {
                   case OrderCategory.LIMIT:
                       // The local order exists before the request goes out; the success callback
                       // only asserts that the server echoed the same ID.
                       m_orders.Add(_params, _order_id);
                       m_ctx.Session.PlaceLimitOrder(
                          new LimitOrderSpecification(_order_id, _params.InstrumentID, (decimal)_params.Price, _params.ConractsForPlace, _params.TIF),
                          delegate(long id) { System.Diagnostics.Trace.Assert(_order_id == id); },
                          Utils.FailureCallback(string.Format("place order {0} failed", _params)));
                       break;
                   case OrderCategory.MARKET:
                       m_orders.Add(_params, _order_id);
                       m_ctx.Session.PlaceMarketOrder(
                          new MarketOrderSpecification(_order_id, _params.InstrumentID, _params.ConractsForPlace, _params.TIF),
                          delegate(long id) { System.Diagnostics.Trace.Assert(_order_id == id); },
                          Utils.FailureCallback(string.Format("place order {0} failed", _params)));
                       break;
                   default:
                       throw new LMAXException(string.Format("OrderCategory {0} not supported", _params.Category));
                }
            }
            catch( LMAXException ex )
            {
                // Only LMAXException is caught, which includes an unsupported category; the local
                // entry is removed with the message as the reason, on the processing thread after
                // the queued add.
                m_ctx.Async(delegate { m_orders.Remove(_params, _order_id, ex.Message); });
            };
            // Returned even when placement failed, so the caller always receives the ID string.
            return LMAX.Common.Utils.OrderID2String(_order_id, _params.InstrumentID);
        }

        public void CancelOrder(string _id)
        {
            long order_id;
            long instr_id;
            // Inverse of OrderID2String; the cancel itself gets a new request ID, with the
            // original order ID as its target.
            LMAX.Common.Utils.String2OrderID(_id, out order_id, out instr_id);
            m_ctx.Session.CancelOrder(
               new CancelOrderRequest(Utils.RequestIDGen, instr_id, order_id),
               delegate(long id) { },
               Utils.FailureCallback(string.Format("cancel order {0} failed", _id)));
        }

        #region ITradingInfo Members

        public IAccounts     Accounts       { get { return m_accounts; } }
        public IAccountBalance AccountBalance { get { return m_account_balances; } }
        public IPositions    Positions      { get { return m_positions; } }
        public IOrders       Orders         { get { return m_orders; } }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            if (disposed)
                return;
            disposed = true;
            m_positions.Dispose();
            m_accounts.Dispose();
            m_account_balances.Dispose();
            m_orders.Dispose();
        }
        #endregion
    }
}
