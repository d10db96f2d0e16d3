/*
 * Wires the plugin's services into an Autofac container and starts its background work.
 * Configuration registers the cache, sync, marketing and storage services as single instances and
 * the coupon and view services per resolution. Run takes the built container, resolves the
 * marketing and sync services and starts each on a thread-pool task. Stop and GetTags do no work.
 */
using Autofac;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Reactive.Disposables;
using Resto.Front.Api;
using LazyCache;
using Plugin.App.Services;
using Plugin.App.Interfaces;
using Plugin.Sdk.Interfaces;

namespace Plugin
{
    public class FrontPlugin : IFrontPlugin
    {
        public void Configuration(ContainerBuilder builder)
        {
            builder.Register(context => new CachingService()).As<IAppCache>().SingleInstance();
            builder.RegisterType<SyncService>().As<ISyncService>().SingleInstance();
            // Without SingleInstance, Autofac creates a new ClientCouponService on every resolve,
            // and the same holds for ViewService below.
            builder.RegisterType<ClientCouponService>().As<IClientCouponService>();
            builder.RegisterType<ViewService>().As<IViewService>();
            builder.RegisterType<MarketingService>().As<IMarketingService>().SingleInstance();

            builder.Register(context =>
            {
                // The lambda runs on the first resolve, so IPluginIntegrationService must be
                // resolvable by then. The database file sits in the directory that service
                // reports.
                var path = System.IO.Path.Combine(context.Resolve<IPluginIntegrationService>().GetDataStorageDirectoryPath(), "coupon.db");
                return new StorageService(path);
            }).As<IStorageService>().SingleInstance();
        }

        public void Run(IContainer container, CompositeDisposable subscription)
        {
            // Neither task is awaited or observed, so Run returns at once and an exception from
            // Start is not surfaced here.
            Task.Run(() => container.Resolve<IMarketingService>().Start());
            Task.Run(() => container.Resolve<ISyncService>().Start());
        }

        public void Stop(IContainer container)
        {
        }

        public Dictionary<string, string> GetTags(IComponentContext context)
        {
            return new Dictionary<string, string>();
        }
    }
}
