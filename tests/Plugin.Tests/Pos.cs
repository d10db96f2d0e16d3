using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Autofac;
using CouponServer;
using FrontHost;
using LazyCache;
using LazyCache.Providers;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using Plugin.App.Enums;
using Plugin.App.Interfaces;
using Plugin.App.Models.Client;
using Plugin.App.Models.Sync;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Wpf;
using Plugin.Sdk.Wpf.Interfaces;
using RabbitMQ.Client;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugin.Tests
{
    /// <summary>
    /// A point of sale as the jobs run on it: the host stand-in with the plug-in started in it,
    /// the coupon service stand-in on a free port, and the real broker on 127.0.0.1:5672. The
    /// console is captured, so that receipts and error windows can be read.
    /// </summary>
    public sealed class Pos : IDisposable
    {
        public static readonly Guid CoffeeRefill = new("b1c2d3e4-0000-4000-8000-000000000001");
        public static readonly Guid BurgerDrinks = new("b1c2d3e4-0000-4000-8000-000000000002");

        private readonly TextWriter _previousConsole = Console.Out;
        private readonly StringWriter _console = new();
        private readonly TextWriter _synchronizedConsole;

        public readonly string DataDirectory = Path.Combine(Path.GetTempPath(), "pos-" + Guid.NewGuid().ToString("N"));
        public readonly PluginConfiguration Configuration;
        public readonly CouponService Service;
        public Host Host { get; private set; }

        public Pos(bool startHost = true)
        {
            // A point of sale is a process of its own: its plug-in starts with an empty cache.
            CachingService.DefaultCacheProvider = new Lazy<ICacheProvider>(() => new MemoryCacheProvider(new MemoryCache(new MemoryCacheOptions())));
            Directory.CreateDirectory(DataDirectory);
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            Configuration = new PluginConfiguration
            {
                HostName = $"http://127.0.0.1:{port}",
                MessageBusAddress = "127.0.0.1",
                MessageBusPort = 5672,
                MessageBusLogin = "guest",
                MessageBusPassword = "guest",
                SalePointId = Guid.NewGuid(),
                TerminalGroupId = Guid.NewGuid(),
                TerminalId = Guid.NewGuid(),
            };
            File.WriteAllText(Path.Combine(DataDirectory, "coupon_service_conf.json"), JsonConvert.SerializeObject(Configuration));
            Service = new CouponService(port, "campaigns.json");
            Service.Start();
            _synchronizedConsole = TextWriter.Synchronized(_console);
            Console.SetOut(_synchronizedConsole);
            if (startHost) StartHost();
        }

        /// <summary>Starts the host, and with it the plug-in, and waits until sync has downloaded the campaigns.</summary>
        public void StartHost()
        {
            Host = new Host(DataDirectory, "menu.json");
            Host.Start();
            WaitFor(() => Resolve<ISyncService>().MarketingCampaigns.Count == 2);
        }

        public T Resolve<T>() => Host.Plugin.Container.Resolve<T>();

        /// <summary>Runs a host command and returns what it printed.</summary>
        public string Run(string command)
        {
            var start = Output.Length;
            Host.Execute(command);
            return Output.Substring(start);
        }

        public string Output
        {
            get { lock (_synchronizedConsole) return _console.ToString(); }
        }

        /// <summary>Acts on each dialog the plug-in shows while it is open, as the cashier would.</summary>
        public void OnDialog(Action<object> cashier) => ((DialogService)Resolve<IDialogService>()).Shown += cashier;

        /// <summary>Publishes a sync message on the plug-in's exchange, as the coupon service does.</summary>
        public void Publish<T>(string type, SyncEvent @event, T entity)
        {
            using var connection = new ConnectionFactory { HostName = "127.0.0.1", UserName = "guest", Password = "guest" }.CreateConnection();
            using var channel = connection.CreateModel();
            var properties = channel.CreateBasicProperties();
            properties.Type = type;
            var body = JsonConvert.SerializeObject(new SyncExternalCommand<T> { Event = @event, Entity = entity });
            channel.BasicPublish("marketing.events", $"route.id.{Configuration.SalePointId}", properties, Encoding.UTF8.GetBytes(body));
        }

        /// <summary>Publishes a campaign and waits until the plug-in holds it.</summary>
        public void PublishCampaign(MarketingCampaign campaign)
        {
            Publish("SyncExternalCommandMarketingCampaignResponse", SyncEvent.Update, campaign);
            WaitFor(() => Resolve<ISyncService>().MarketingCampaigns.Any(c => c.Id == campaign.Id && c.Name == campaign.Name && c.IsActive == campaign.IsActive));
        }

        public Coupon Issue(string number, Guid campaign, int available) => Service.Issue(new CreateCouponRequest
        {
            Number = number,
            IssuedOrderNumber = "1",
            Campaigns = new List<Campaign> { new() { ActionId = campaign, AvailableCount = available } }
        });

        /// <summary>Puts on the current order what the add-position dialog leaves there: drinks of the burger campaign.</summary>
        public void PutCouponResult(string number, int drinks)
        {
            var result = new AddPositionResult
            {
                CouponNumber = number,
                UsageAmount = drinks,
                Entities = new List<Position> { new() { MarketingCampaignId = BurgerDrinks, Sku = "300", SelectedCount = drinks } }
            };
            Resolve<IExternalDataService>().SetOrderExternalData("CouponExtData", JsonConvert.SerializeObject(result), Host.Current);
        }

        /// <summary>The coupon number in a receipt's QR code, or "" when it has none.</summary>
        public static string QrCode(string receipt) => Regex.Match(receipt, @">cpn::(CPN-[0-9A-Z]+)</qrcode>").Groups[1].Value;

        public Coupon ServiceCoupon(string number) => Service.Coupons.Single(c => c.Number == number);

        public static void WaitFor(Func<bool> condition, int seconds = 15)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > until) throw new TimeoutException("The condition was not met in time.");
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            Host?.Dispose();
            Service.Dispose();
            Console.SetOut(_previousConsole);
        }
    }
}
