/*
 * Registers two buttons when constructed. One sits on the order edit screen: it opens a scan
 * window and hands the result, with the order, to the marketing service. The other, in the plugins
 * menu, opens the configuration window. Both registrations are collected in a composite
 * disposable, so Dispose tears them down together. Two further private methods work on sample
 * input: one fills the add-position window with made-up campaigns and an issued coupon, and the
 * other feeds text typed on an on-screen keyboard into the same scanner processing.
 */
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Client;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Wpf.Models;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reactive.Disposables;

namespace Plugin.App.Handlers
{
    [Precreation]
    public class PluginButtonHandler : IEventsHandler, IDisposable
    {
        /// <summary>
        /// Every window this handler opens goes through this service: scanning, configuration and
        /// adding positions.
        /// </summary>
        private readonly IViewService _viewService;
        private readonly ILogger _logger;
        private readonly IMarketingService _marketingService;
        private readonly IDialogService _dialogService;
        /// <summary>
        /// Read only by OpenCouponTest, which passes it on to the add-position window.
        /// </summary>
        private readonly ICredentials _cred;

        /// <summary>
        /// Holds the disposables returned by both button registrations; disposing it disposes each
        /// of them.
        /// </summary>
        private readonly CompositeDisposable _disposables = new();

        /// <summary>
        /// The operation service given here is used only to register buttons and is not stored. The
        /// per-order service used later arrives in each button callback's arguments.
        /// </summary>
        public PluginButtonHandler(
            IOperationService operationService,
            IViewService viewService,
            ILogger logger,
            IMarketingService marketingService,
            IDialogService dialogService,
            ICredentials cred)
        {
            _viewService = viewService;
            _logger = logger;
            _marketingService = marketingService;
            _dialogService = dialogService;
            _cred = cred;

            // Имя кнопки, какого-то перевода нет, использовать по дефолту.
            operationService.AddButtonToOrderEditScreen("Scan coupon", ScanCoupon).DisposeWith(_disposables);
            // This callback receives a view manager and a receipt printer, and
            // ShowConfigurationWindow uses neither.
            operationService.AddButtonToPluginsMenu("[Coupon service] Configuration", ShowConfigurationWindow).DisposeWith(_disposables);
        }

        private void ShowConfigurationWindow((IViewManager, IReceiptPrinter) obj)
        {
            _viewService.ShowConfigurationWindow();
        }

        /// <summary>
        /// Handles the order screen button. The order (Item1) and operation service (Item2) come
        /// from the callback, and the view manager is ignored. Unlike the barcode handler, the
        /// boolean returned by ProcessScannerResult is discarded here.
        /// </summary>
        private void ScanCoupon((IOrder, IOperationService, IViewManager) args)
        {
            // Whatever the scan window returns is passed on without any check.
            var result = _viewService.ShowScanWindow();
            _marketingService.ProcessScannerResult(result, args.Item1, args.Item2);
        }

        /// <summary>
        /// Builds four sample campaigns, each with three preselected positions, plus a coupon
        /// numbered 1000 in Issued status. It then opens the add-position window for the callback's
        /// order.
        /// </summary>
        private void OpenCouponTest((IOrder, IOperationService, IViewManager) args)
        {
            // The capacity of 4 matches the four entries. The last three campaigns repeat the same
            // name and the same test_4 to test_6 positions and SKUs, so they differ only in their
            // freshly generated Ids.
            var campaigns = new List<CouponDetail>(4)
            {
                new()
                {
                    // Each position is selectable, already selected, with a count of 2. Its
                    // campaign allows 10 uses and has 2 in use.
                    PositionList = new ObservableCollection<PositionEntity>
                    {
                        new()
                        {
                            // NewGuid runs on every call, so each opening of the window gets new
                            // position and campaign Ids.
                            Id = Guid.NewGuid(),
                            CanSelect = true,
                            IsSelected = true,
                            SelectedCount = 2,
                            Name = "test_1",
                            Sku = "213"
                        },
                        new()
                        {
                            Id = Guid.NewGuid(),
                            CanSelect = true,
                            IsSelected = true,
                            SelectedCount = 2,
                            Name = "test_2",
                            Sku = "214"
                        },
                        new()
                        {
                            Id = Guid.NewGuid(),
                            CanSelect = true,
                            IsSelected = true,
                            SelectedCount = 2,
                            Name = "test_3",
                            Sku = "215"
                        },
                    },
                    MarketingCampaignId = Guid.NewGuid(),
                    MarketingCampaignName = "test campaign 1",
                    AvailableCount = 10,
                    UsingCount = 2,
                },
                new()
                {
                    PositionList = new ObservableCollection<PositionEntity>
                    {
                        new()
                        {
                            Id = Guid.NewGuid(),
                            CanSelect = true,
                            IsSelected = true,
                            SelectedCount = 2,
                            Name = "test_4",
                            Sku = "216"
                        },
                        new()
                        {
                            Id = Guid.NewGuid(),
                            CanSelect = true,
                            IsSelected = true,
                            SelectedCount = 2,
                            Name = "test_5",
                            Sku = "217"
                        },
                        new()
                        {
                            Id = Guid.NewGuid(),
                            CanSelect = true,
                            IsSelected = true,
                            SelectedCount = 2,
                            Name = "test_6",
                            Sku = "218"
                        },
                    },
                    MarketingCampaignId = Guid.NewGuid(),
                    MarketingCampaignName = "test campaign 2",
                    AvailableCount = 10,
                    UsingCount = 2,
                },
                new()
                {
                    PositionList = new ObservableCollection<PositionEntity>
                    {
                        new()
                        {
                            Id = Guid.NewGuid(),
                            CanSelect = true,
                            IsSelected = true,
                            SelectedCount = 2,
                            Name = "test_4",
                            Sku = "216"
                        },
                        new()
                        {
                            Id = Guid.NewGuid(),
                            CanSelect = true,
                            IsSelected = true,
                            SelectedCount = 2,
                            Name = "test_5",
                            Sku = "217"
                        },
                        new()
                        {
                            Id = Guid.NewGuid(),
                            CanSelect = true,
                            IsSelected = true,
                            SelectedCount = 2,
                            Name = "test_6",
                            Sku = "218"
                        },
                    },
                    MarketingCampaignId = Guid.NewGuid(),
                    MarketingCampaignName = "test campaign 2",
                    AvailableCount = 10,
                    UsingCount = 2,
                },
                new()
                {
                    PositionList = new ObservableCollection<PositionEntity>
                    {
                        new()
                        {
                            Id = Guid.NewGuid(),
                            CanSelect = true,
                            IsSelected = true,
                            SelectedCount = 2,
                            Name = "test_4",
                            Sku = "216"
                        },
                        new()
                        {
                            Id = Guid.NewGuid(),
                            CanSelect = true,
                            IsSelected = true,
                            SelectedCount = 2,
                            Name = "test_5",
                            Sku = "217"
                        },
                        new()
                        {
                            Id = Guid.NewGuid(),
                            CanSelect = true,
                            IsSelected = true,
                            SelectedCount = 2,
                            Name = "test_6",
                            Sku = "218"
                        },
                    },
                    MarketingCampaignId = Guid.NewGuid(),
                    MarketingCampaignName = "test campaign 2",
                    AvailableCount = 10,
                    UsingCount = 2,
                },
            };

            // Only the coupon Id is random; the number and status are fixed.
            var coupon = new Coupon
            {
                Id = Guid.NewGuid(),
                Number = "1000",
                Status = Enums.CouponStatus.Issued
            };

            // The argument order puts the operation service (Item2) before the order (Item1),
            // followed by the credentials, campaigns and coupon.
            _viewService.ShowAddPositionWindow(args.Item2, args.Item1, _cred, campaigns, coupon);
        }

        /// <summary>
        /// Replaces the scan window with keyboard input and treats the typed text exactly like a
        /// scanned result.
        /// </summary>
        private void ScanCouponTest((IOrder, IOperationService, IViewManager) args)
        {
            // The prompt asks the user to enter text.
            var text = _dialogService.ShowKeyboard("Введите текст");
            _marketingService.ProcessScannerResult(text, args.Item1, args.Item2);
        }

        public void Dispose()
        {
            // Disposing the composite disposes every registration; a second call does nothing
            // more.
            _disposables?.Dispose();
        }
    }
}
