/*
 * Waits for a barcode while a view model of this type is the router's current one. Each time that
 * holds, it subscribes to non-blank BarcodeScanned values; when another view model becomes
 * current, the subscription is disposed. A scan goes to the scanValue callback and the view is
 * closed. CloseCommand instead reports a CancelOperationException through onError and then closes.
 * Closing is marshalled to the router view's dispatcher.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using System.Windows.Threading;
using Plugin.App.Exceptions;
using Plugin.App.Wpf.Views;
using Plugin.Sdk.Wpf;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Wpf.ViewModels;
using Plugin.Sdk.Wpf.Views;
using ReactiveUI;
using Serilog;
using Splat;

namespace Plugin.App.Wpf.ViewModels
{
    public class ScanHandlingViewModel : ReactiveObject, IRoutableViewModel, IDisposable, IEnableLogger
    {
        private readonly ILogger _logger;
        private readonly Action<Exception> _onError;
        /// <summary>
        /// Receives each accepted scan value; invoked before the view closes.
        /// </summary>
        private readonly Action<string> _scanValue;
        private readonly IDialogNotifyService _dialogNotifyService;
        /// <summary>
        /// Holds only the current scan subscription; it is replaced on each activation and disposed
        /// separately in Dispose.
        /// </summary>
        private IDisposable _subscriptionToScan;
        private readonly CompositeDisposable _disposables = new CompositeDisposable();

        public ScanHandlingViewModel( IScreen screen, 
                                      ILogger logger,
                                      IDialogNotifyService  dialogNotifyService,
                                      Action<string> scanValue,
                                      Action<Exception> onError)
        {
            _logger = logger;
            _scanValue = scanValue;
            _onError = onError;
            _dialogNotifyService = dialogNotifyService;
            HostScreen = screen;
            // WhereNotNull drops the empty-stack case, so only real navigation targets are
            // inspected.
            HostScreen.Router.CurrentViewModel.WhereNotNull()
                      .Subscribe(route =>
                                 {
                                     // A type check, not a reference check: any
                                     // ScanHandlingViewModel on top, including another instance,
                                     // turns this instance's scan subscription on.
                                     if (route is ScanHandlingViewModel)
                                     {
                                         // The previous subscription is disposed first, so
                                         // navigating back here again does not leave two
                                         // subscriptions handling each scan twice.
                                         _subscriptionToScan?.Dispose();
                                         _subscriptionToScan = _dialogNotifyService.BarcodeScanned
                                                                                   .Where(q => !string.IsNullOrWhiteSpace( q ))
                                                                                   .Subscribe( s =>
                                                                                   {
                                                                                       OnScan( s );
                                                                                   });
                                     }
                                     else
                                     {
                                         // Leaving this route stops scans from reaching OnScan.
                                         _subscriptionToScan?.Dispose();
                                     }
                                 })
                      .DisposeWith(_disposables);
            CloseCommand = ReactiveCommand.CreateFromObservable(CloseObservable)
                                          .DisposeWith(_disposables);
            CloseCommand.ThrownExceptions.Subscribe(CommandThrownExceptionsHandler)
                                        .DisposeWith(_disposables);
        }

        private void CommandThrownExceptionsHandler(Exception ex)
        {
            _logger?.Error(ex, "[{view}] failed execute command", nameof(ScanHandlingViewModel));
        }

        private Dispatcher Dispatcher => (HostScreen as AppRouterScreen)?.View?.Dispatcher;

        private AppRouter View => (HostScreen as AppRouterScreen)?.View;

        /// <inheritdoc />
        public string UrlPathSegment => nameof(ScanHandlingViewModel);

        public IScreen HostScreen { get; }

        public ReactiveCommand<Unit, Unit> CloseCommand { get; }


        /// <summary>
        /// Logs the value, passes it to the callback, then closes; if the callback throws, the
        /// exception is logged and Close is not reached.
        /// </summary>
        private void OnScan(string scanValue)
        {
            try
            {

                _logger.Information("[{method}] get scan value: {value}", nameof( OnScan ), scanValue );
                _scanValue.Invoke( scanValue );
                 Close();

            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
            }
        }

        private void Close()
        {
            try
            {
                // Invoke blocks until the view has closed on its UI thread; with no
                // AppRouterScreen host, Dispatcher is null and nothing happens.
                Dispatcher?.Invoke(() =>
                                   {
                                       View.Close();
                                   });
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
            }
        }

        private IObservable<Unit> CloseObservable()
        {
            return Observable.StartAsync(() =>
            {
                // Cancellation is reported before closing, so the caller learns of it even if the
                // close fails.
                _onError.Invoke(new CancelOperationException("User select cancelled operation"));
                Close();

                return Task.CompletedTask;
            }, RxApp.MainThreadScheduler);
        }

        /// <summary>
        /// _subscriptionToScan is not in _disposables, so it needs its own dispose call.
        /// </summary>
        public void Dispose()
        {
            _disposables?.Dispose();
            _subscriptionToScan?.Dispose();
        }
    }
}
