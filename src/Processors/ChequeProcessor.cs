/*
 * Hooks into the front's cash register cheque pipeline to handle coupons when a cheque is printed.
 * BeforeDoCheckAction sends sales to PaymentHandle and refunds to RefundHandle. For sales it
 * records coupon usage where that applies and adds a coupon document after the cheque. For refunds
 * it passes the coupon stored with the order to RefundCoupon. Both handlers catch and log every
 * exception and return the result they have built, so errors from their work do not leave them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clients.General.HttpClient.Extensions;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Sync;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.UI;
using Serilog;

namespace Plugin.App.Processors
{
    /// <summary>
    /// MarshalByRefObject lets the host call this processor by reference across application domain
    /// boundaries.
    /// </summary>
    [Precreation]
    public class ChequeProcessor : MarshalByRefObject, IChequeTaskProcessor
    {
        private readonly IMarketingService _marketingService;
        private readonly IOperationService _operationService;
        private readonly ILogger _logger;
        private readonly IExternalDataService _dataService;

        public ChequeProcessor(IMarketingService marketingService, IOperationService operationService, ILogger logger, IExternalDataService dataService)
        {
            _marketingService = marketingService;
            _operationService = operationService;
            _dataService = dataService;

            _logger = logger;
        }

        public void BeforePayIn(ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, IUser cashier, IViewManager viewManager)
        { }

        public void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut, bool isCloseSession, IUser cashier, IViewManager viewManager)
        {}

        public BeforeDoCheckActionResult BeforeDoCheckAction(ChequeTask chequeTask, ICashRegisterInfo device,
            CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager)
        {
            if (!chequeTask.IsRefund)
            {
              return PaymentHandle(chequeTask.OrderId);
            }
            else
            {
                return RefundHandle(chequeTask.OrderId);
            }
        }

        /// <summary>
        /// Sale path. Delivery orders take campaign ids from GetMarketingCampaign and record no
        /// usage. Other orders first record usage with UsageCoupon, then read the ids saved in the
        /// order's MarketingCampaignExtData external data. The ids go to GetCouponChequeData, whose
        /// markup becomes the document printed after the cheque.
        /// </summary>
        private BeforeDoCheckActionResult PaymentHandle(Guid orderId)
        {

            BeforeDoCheckActionResult result = new();
            try
            {
                    var order = _operationService.TryGetOrderById(orderId);

                Guid[] campaignIds = Array.Empty<Guid>();

                // Логика выполнения появлений бланков на доставках
                if(order is IDeliveryOrder)
                {
                     campaignIds = _marketingService.GetMarketingCampaign(order).Select(x => x.Id).ToArray();
                }
                else
                {
                    _marketingService.UsageCoupon(order);

                    // default is passed to ConvertTo as the fallback value.
                    campaignIds = _dataService.
                        TryGetOrderExternalData("MarketingCampaignExtData", order).
                        ConvertTo<Guid[]>(default);
                }
                // Capacity 1 matches the one document added. If building the markup throws,
                // AfterCheque stays unset and the catch returns the result with no document.
                result.AfterCheque = new List<Document>(1)
                {
                    new()
                    {
                        Markup = _marketingService.GetCouponChequeData(order, campaignIds)
                    }
                };

                return result;
            }
            catch (Exception e)
            {
                // Logged through WithoutSentry(); the result, without AfterCheque, is still
                // returned.
                _logger.WithoutSentry().Error(e, "[{method}] Cheque operation failed", nameof(BeforeDoCheckActionResult));
                return result;
            }
        }

        /// <summary>
        /// Refund path. Delivery orders get an empty result at once. For other orders, the
        /// AddPositionResult stored under CouponExtData supplies the coupon number that goes to
        /// RefundCoupon together with the order. Blank or absent data skips the refund. No document
        /// is ever added on this path.
        /// </summary>
        private BeforeDoCheckActionResult RefundHandle(Guid orderId)
        {
            BeforeDoCheckActionResult result = new();
            try
            {
                var order = _operationService.TryGetOrderById(orderId);

                // (частичный) возврат чека
                if (order is IDeliveryOrder)
                {
                    return result;
                }
                var value = _dataService.TryGetOrderExternalData("CouponExtData", order);

                if (!string.IsNullOrWhiteSpace(value))
                {
                    // If ConvertTo returns null here, reading CouponNumber throws and the catch
                    // logs it.
                    var addPositionResult = value.ConvertTo<AddPositionResult>(default);
                    _marketingService.RefundCoupon(addPositionResult.CouponNumber, order);
                }

                return result;
            }
            catch (Exception e)
            {
                _logger.WithoutSentry().Error(e, "[{method}] Cheque operation failed", nameof(BeforeDoCheckActionResult));
                return result;
            }
        }

        /// <summary>
        /// This hook and the other session, report, pay-in and pay-out hooks do nothing; only
        /// BeforeDoCheckAction carries logic.
        /// </summary>
        public void BeforeZReport(ICashRegisterInfo device, decimal cashRest, IUser authUser,
            IViewManager viewManager)
        {
           
        }

        public void BeforeXReport(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
        { }

        public void BeforeOpenSession(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
        { }

        public void AfterDoCheckAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device, IViewManager viewManager)
        { }

        public void AfterZReport(ICashRegisterInfo device, PostResult result, IUser authUser, IViewManager viewManager)
        { }

        public void AfterXReport(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
        { }

        public void AfterPayIn(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
        { }

        public void AfterPayOut(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
        { }

        public void AfterOpenSession(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
        { }

        /// <summary>
        /// Getter-only with no initializer and never set in the constructor, so it always reads
        /// false.
        /// </summary>
        public bool IsPrimary { get; }
    }
}
