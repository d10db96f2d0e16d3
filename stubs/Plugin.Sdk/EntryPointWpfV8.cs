// Stand-in for the maker's plug-in SDK: the entry point that the host creates. It builds the
// plug-in's Autofac container from the host's services and the plug-in assembly, creates the
// plug-in's [Precreation] types, hands its cheque processors to the host and runs the plug-in.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reflection;
using Autofac;
using Clients.General.HttpClient;
using Clients.General.HttpClient.Interfaces;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Models;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Wpf.Services;
using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Serilog;

namespace Plugin.Sdk
{
    public abstract class EntryPointWpfV8<TPlugin, TConstants> : IDisposable
        where TPlugin : IFrontPlugin, new()
        where TConstants : IGeneralConstantsService, new()
    {
        private readonly TPlugin _plugin = new();
        private readonly CompositeDisposable _subscriptions = new();

        /// <summary>The plug-in's container, built when the host creates the entry point.</summary>
        public IContainer Container { get; }

        protected EntryPointWpfV8()
        {
            var operations = HostContext.OperationService;
            var builder = new ContainerBuilder();
            builder.RegisterInstance(operations).ExternallyOwned();
            builder.RegisterInstance(HostContext.NotificationService).ExternallyOwned();
            builder.RegisterInstance(HostContext.IntegrationService).ExternallyOwned();
            builder.RegisterInstance<IGeneralConstantsService>(new TConstants());
            builder.Register(c => operations.Authenticate(c.Resolve<IGeneralConstantsService>().IikoUserPin)).As<ICredentials>().SingleInstance();
            builder.RegisterInstance(GetLoggerConfiguration().WriteTo.Console().CreateLogger()).As<ILogger>();
            var terminal = operations.GetHostTerminal();
            builder.RegisterInstance(new GeneralTerminalInfo
            {
                RestaurantDepartmentId = operations.GetHostRestaurant().DepartmentId,
                TerminalsGroupId = terminal.GroupId,
                TerminalId = terminal.Id,
            });
            builder.RegisterType<ExternalDataService>().As<IExternalDataService>().SingleInstance();
            builder.RegisterType<AssortmentService>().As<IAssortmentService>().SingleInstance();
            builder.RegisterType<DialogService>().As<IDialogService>().SingleInstance();
            builder.RegisterType<DialogNotifyService>().As<IDialogNotifyService>().SingleInstance();
            builder.Register<IGenericHttpClient.Factory>(_ => options => new GenericHttpClient(options));

            PreBuild(builder, GetType().Assembly);
            _plugin.Configuration(builder);
            Container = builder.Build();

            foreach (var type in Container.ComponentRegistry.Registrations
                                          .Select(r => r.Activator.LimitType)
                                          .Where(t => t.IsDefined(typeof(PrecreationAttribute), false)))
            {
                Container.Resolve(type);
            }

            foreach (var processor in Container.Resolve<IEnumerable<IChequeTaskProcessor>>())
            {
                _subscriptions.Add(operations.AddChequeTaskProcessor(processor));
            }

            try
            {
                Container.ResolveOptional<ResourceService>();
            }
            catch (Exception e)
            {
                Container.Resolve<ILogger>().Warning("[{method}] WPF resources not loaded: {message}", nameof(ResourceService), e.GetBaseException().Message);
            }

            _plugin.Run(Container, _subscriptions);
        }

        protected abstract LoggerConfiguration GetLoggerConfiguration();

        /// <summary>
        /// Registers from the plug-in assembly its configuration service (as its
        /// RemoteConfigurationService base), its [Precreation] types, its view models and its
        /// resource service.
        /// </summary>
        public virtual ContainerBuilder PreBuild(ContainerBuilder builder, Assembly assembly)
        {
            // Only the assembly's public classes are looked at, and of those only the ones that
            // load here: where WPF can't run, its views are left out.
            Type[] types;
            try
            {
                types = assembly.GetExportedTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types.Where(t => t is { IsPublic: true }).ToArray();
            }

            builder.RegisterTypes(types)
                   .Where(t => t.BaseType is { IsGenericType: true } b && b.GetGenericTypeDefinition() == typeof(RemoteConfigurationService<>))
                   .As(t => t.BaseType)
                   .SingleInstance();
            builder.RegisterTypes(types)
                   .Where(t => t.IsDefined(typeof(PrecreationAttribute), false))
                   .AsSelf()
                   .AsImplementedInterfaces()
                   .SingleInstance();
            builder.RegisterTypes(types)
                   .Where(t => typeof(IRoutableViewModel).IsAssignableFrom(t))
                   .AsSelf()
                   .ExternallyOwned();
            builder.RegisterTypes(types)
                   .Where(t => t.IsSubclassOf(typeof(ResourceService)))
                   .As<ResourceService>()
                   .SingleInstance();
            return builder;
        }

        public void Dispose()
        {
            _plugin.Stop(Container);
            _subscriptions.Dispose();
            Container.Dispose();
        }
    }
}
