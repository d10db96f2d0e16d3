/*
 * Forwards barcodes scanned on the order edit screen to the marketing service. The constructor
 * subscribes to the scan notification and keeps the subscription in a composite disposable.
 * Dispose releases it, which stops the forwarding.
 */
using Plugin.App.Interfaces;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using Serilog;
using System;
using System.Reactive.Disposables;

namespace Plugin.App.Handlers;

[Precreation]
public class BarcodeScanHandler : IEventsHandler, IDisposable
{
    private readonly ILogger _logger;
    private readonly IMarketingService _marketingService;

    private readonly CompositeDisposable _disposables = new ();

    public BarcodeScanHandler(ILogger logger, IMarketingService marketingService, INotificationService notificationService)
    {
        _logger = logger;
        _marketingService = marketingService;

        notificationService.OrderEditBarcodeScanned.Subscribe(ScanHandler).DisposeWith(_disposables);
    }

    /// <summary>
    /// Passes only the scanned text, the order and the operation service, dropping the view
    /// manager. The service's boolean result is returned to the notifier.
    /// </summary>
    private bool ScanHandler((string, IOrder, IOperationService, IViewManager) args) =>
        _marketingService.ProcessScannerResult(args.Item1, args.Item2, args.Item3);

    public void Dispose()
    {
        _disposables.Dispose();
    }
}
