/*
 * When the cashier moves to the payment screen, asks the marketing service for the campaigns that
 * apply to the order. Their Ids are written as a JSON array into the order's external data. Any
 * failure is logged rather than passed back to the notifier. The subscription lives in a composite
 * disposable that Dispose releases.
 */
using Newtonsoft.Json;
using Plugin.App.Interfaces;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;
using Serilog;
using System;
using System.Linq;
using System.Reactive.Disposables;

namespace Plugin.App.Handlers
{
    [Precreation]
    public class ScreenChangedHandler : IEventsHandler, IDisposable
    {
        private readonly ILogger _logger;
        private readonly IMarketingService _marketingService;
        private readonly IExternalDataService _dataService;

        private readonly CompositeDisposable _disposable = new ();

        public ScreenChangedHandler(ILogger logger, INotificationService notificationService, IMarketingService marketingService, IExternalDataService dataService)
        {
            _logger = logger;
            _marketingService = marketingService;
            _dataService = dataService;

            notificationService.NavigatingToPaymentScreen.Subscribe(NavigateHandle).DisposeWith(_disposable);
        }

        private void NavigateHandle((IOrder order, Resto.Front.Api.Data.Organization.IPointOfSale pointOfSale, IOperationService operationService, IViewManager viewManager, INavigatingToPaymentScreenOperationContext context)args)
        {
            try
            {
                var marketingCampaign =  _marketingService.GetMarketingCampaign(args.order);
                // A null result writes nothing, while an empty collection still writes "[]".
                if (marketingCampaign != null)
                {
                    // Two campaigns serialize as ["<guid1>","<guid2>"], because Newtonsoft writes
                    // Guids as quoted strings.
                    var availableCampaignIdsJson = JsonConvert.SerializeObject(marketingCampaign.Select(s => s.Id).ToArray());
                    // This literal key is the same as CouponHelper.MarketingCampaignExtDataKey.
                    _dataService.SetOrderExternalData("MarketingCampaignExtData", availableCampaignIdsJson, args.order);
                }
            }
            catch (Exception ex)
            {
                // The exception is not rethrown, so the notification pipeline does not see it.
                _logger.Error(ex, "[{class}.{method}]: {exMsg}", nameof(ScreenChangedHandler), nameof(NavigateHandle), ex.Message);
            }
        }


        public void Dispose()
        {
            _disposable.Dispose();
        }
    }
}
