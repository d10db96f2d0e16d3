/*
 * Backs a view with two commands, both ending by closing the router view on its dispatcher.
 * ScanCheckInCommand only runs Close on a task-pool thread. CancelCommand first passes a
 * CancelOperationException to onError and then closes on the main-thread scheduler. Exceptions
 * from either command are logged, and Dispose releases the commands and their subscriptions.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using Plugin.App.Exceptions;
using Plugin.App.Wpf.Views;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using Serilog;
using Splat;

namespace Plugin.App.Wpf.ViewModels
{
    public class ScanRequestHandlingViewModel : ReactiveObject, IRoutableViewModel, IDisposable, IEnableLogger
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Receives the CancelOperationException when the user cancels.
        /// </summary>
        private readonly Action<Exception> _onError;
        private readonly CompositeDisposable _disposables = new CompositeDisposable();

        public ScanRequestHandlingViewModel( IScreen screen, 
                                             Serilog.ILogger logger,
                                             Action<Exception> onError )
        {
            _logger = logger;
            _onError = onError;

            HostScreen = screen;

            // ThrownExceptions subscriptions below route errors from these commands to the logger
            // instead of to ReactiveUI's default handler.
            ScanCheckInCommand = ReactiveCommand.CreateFromObservable(ShowScanWaitingObservable)
                                                .DisposeWith(_disposables);
            CancelCommand = ReactiveCommand.CreateFromObservable( CloseObservable )
                                           .DisposeWith(_disposables);
            ScanCheckInCommand.ThrownExceptions.Subscribe(CommandThrownExceptionsHandler)
                   .DisposeWith(_disposables);
            CancelCommand.ThrownExceptions.Subscribe(CommandThrownExceptionsHandler)
                        .DisposeWith(_disposables);
        }

        private void CommandThrownExceptionsHandler( Exception ex )
        {
            _logger?.Error( ex, "[{view}] failed execute command", nameof(ScanRequestHandlingViewModel) );
        }

        /// <summary>
        /// Null when the host screen is not an AppRouterScreen; Close then does nothing.
        /// </summary>
        private Dispatcher Dispatcher => (HostScreen as AppRouterScreen)?.View.Dispatcher;

        public string UrlPathSegment => nameof(ScanRequestHandlingViewModel);

        public IScreen HostScreen { get; }

        public ReactiveCommand<Unit, Unit> ScanCheckInCommand { get; }

        public ReactiveCommand<Unit, Unit> CancelCommand { get; }


        private IObservable<Unit> ShowScanWaitingObservable()
        {
           // Close runs on a task-pool thread; its Dispatcher.Invoke moves the actual view close
           // onto the UI thread.
           return Observable.Start(Close, RxApp.TaskpoolScheduler);
        }

        private IObservable<Unit> CloseObservable()
        {
            return Observable.StartAsync(() =>
            {
                // Cancellation reaches the caller before the view closes.
                _onError.Invoke(new CancelOperationException("User select cancelled operation"));
                Close();

                return Task.CompletedTask;
            }, RxApp.MainThreadScheduler);
        }

        /// <summary>
        /// Errors during closing are logged and swallowed, so both commands complete without
        /// reaching ThrownExceptions.
        /// </summary>
        private void Close()
        {
            try
            {
                Dispatcher?.Invoke(() =>
                                   {
                                       (HostScreen as AppRouterScreen)?.View.Close();
                                   });
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
            }
        }

        /// <summary>
        /// Disposes the commands and their exception subscriptions held in _disposables.
        /// </summary>
        public void Dispose()
        {
            _disposables?.Dispose();
        }
    }
}
