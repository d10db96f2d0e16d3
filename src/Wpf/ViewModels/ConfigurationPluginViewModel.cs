/*
 * Edits the host address in the remote plugin configuration. The constructor loads the stored
 * HostName into Address. ApplyCommand can run only while Address is not blank, and it runs Apply,
 * which on the view's dispatcher normalizes the address, writes HostName and MessageBusAddress,
 * saves, and then calls Close. CancelCommand calls Close without saving. Close disposes the
 * configuration service and closes the router view. Exceptions from either command are logged, and
 * Dispose releases the commands and subscriptions.
 */
using System;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using System.Windows.Threading;
using Plugin.App.Helpers;
using Plugin.App.Models.Client;
using Plugin.App.Wpf.Views;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.ViewModels;
using Plugin.Sdk.Wpf.Views;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Serilog;
using Splat;

namespace Plugin.App.Wpf.ViewModels
{
    public class ConfigurationPluginViewModel : ReactiveObject, IRoutableViewModel, IDisposable, IEnableLogger
    {
        private readonly ILogger _logger;
        private readonly RemoteConfigurationService<PluginConfiguration> _configService;

        public ConfigurationPluginViewModel(IScreen screen,
            ILogger logger,
            RemoteConfigurationService<PluginConfiguration> configService)
        {
            HostScreen = screen;
            _logger = logger;
            _configService = configService;

            // Seeds Address from the saved configuration, so the can-execute check starts from the
            // stored host name.
            Address = _configService.Get().HostName;


            // пример сгенерированной команды по свойствам
            var validateAddress = this.WhenAnyValue( x => x.Address)
                                                 .Select(a => !string.IsNullOrWhiteSpace( a ));

            // Can-execute follows validateAddress, so a blank or whitespace Address disables the
            // command; results are delivered on the main-thread scheduler.
            ApplyCommand = ReactiveCommand.CreateFromObservable(Apply, validateAddress, RxApp.MainThreadScheduler)
                                          .DisposeWith(_disposables);
            CancelCommand = ReactiveCommand.CreateFromObservable(CloseObservable)
                                           .DisposeWith(_disposables);
            // With a subscriber on ThrownExceptions, ReactiveUI routes command errors here instead
            // of to its default exception handler.
            ApplyCommand.ThrownExceptions.Subscribe(CommandThrownExceptionsHandler)
                         .DisposeWith(_disposables);
            CancelCommand.ThrownExceptions.Subscribe(CommandThrownExceptionsHandler)
                         .DisposeWith(_disposables);
        }

        private void CommandThrownExceptionsHandler(Exception ex)
        {
            _logger?.Error(ex, "[{view}] failed execute command", nameof(ConfigurationPluginViewModel));
        }

        [Reactive] public string Address { get; set; }
        public ReactiveCommand<Unit, Unit> ApplyCommand { get; set; }
        public ReactiveCommand<Unit, Unit> CancelCommand { get; set; }

        public string UrlPathSegment { get; } = nameof(ConfigurationPluginViewModel);
        public IScreen HostScreen { get; }

        /// <summary>
        /// Null when the host screen is not an AppRouterScreen or has no view; the Invoke calls are
        /// then skipped.
        /// </summary>
        private Dispatcher Dispatcher => (HostScreen as AppRouterScreen)?.View?.Dispatcher;

        private AppRouter View => (HostScreen as AppRouterScreen)?.View;
        /// <summary>
        /// Field initializers run before the constructor body, so the DisposeWith calls there
        /// already have a container.
        /// </summary>
        private readonly CompositeDisposable _disposables = new CompositeDisposable();

        private IObservable<Unit> Apply()
        {
            return Observable.StartAsync(async () =>
            {
                // Invoke blocks until the update finishes on the UI thread, so Close runs only
                // after the save; with no dispatcher, nothing is saved but Close still runs.
                Dispatcher?.Invoke(() =>
                {
                    PluginConfiguration config = _configService.Get();
                    // Only a successful normalization changes HostName and MessageBusAddress;
                    // otherwise the unchanged configuration is saved anyway.
                    if ( StringHelper.TryNormalize( Address, out var uri, out var brokerAddress ) )
                    {
                        config.HostName = uri.AbsoluteUri;
                        config.MessageBusAddress = brokerAddress;
                    }

                    _configService.Save( config );
                });

                Close();
            });
        }

        /// <summary>
        /// Errors are logged and swallowed, so a failing close still completes the command
        /// normally.
        /// </summary>
        private void Close()
        {
            try
            {
                Dispatcher?.Invoke(() =>
                                   {
                                       // The service is disposed before the view closes, so no
                                       // save can happen through it after this view model is
                                       // closed.
                                       _configService?.Dispose();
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
                Close();

                return Task.CompletedTask;
            }, RxApp.MainThreadScheduler);
        }
        /// <summary>
        /// Releases the commands and their exception subscriptions; the configuration service is
        /// disposed only by Close.
        /// </summary>
        public void Dispose()
        {
            _disposables?.Dispose();
        }
    }
}
