using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Plugin.App.Enums;
using Plugin.App.Interfaces;
using Plugin.App.Models.Client;
using Plugin.App.Models.Sync;
using Plugin.App.Services;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Models;
using RabbitMQ.Client;
using Resto.Front.Api;
using Xunit;

namespace Plugin.Tests
{
    /// <summary>The jobs, each run through the plug-in as the host stand-in creates it.</summary>
    public class JobTests
    {
        private static CreateCouponRequest Request(string number, Guid campaign, int available) => new()
        {
            Number = number,
            IssuedOrderNumber = "1",
            Campaigns = new List<Campaign> { new() { ActionId = campaign, AvailableCount = available } }
        };

        private static void PutCouponResult(Pos pos, string number, int drinks)
        {
            var result = new AddPositionResult
            {
                CouponNumber = number,
                UsageAmount = drinks,
                Entities = new List<Position> { new() { MarketingCampaignId = Pos.BurgerDrinks, Sku = "300", SelectedCount = drinks } }
            };
            pos.Resolve<IExternalDataService>().SetOrderExternalData("CouponExtData", JsonConvert.SerializeObject(result), pos.Host.Current);
        }

        [Fact]
        public void Start_stores_the_service_coupons_and_campaigns_in_coupon_db()
        {
            using var pos = new Pos(startHost: false);
            var coupon = pos.Service.Issue(Request("CPN-START", Pos.CoffeeRefill, 1));

            pos.StartHost();

            var store = pos.Resolve<IStorageService>();
            Pos.WaitFor(() => store.Coupons.FindById(coupon.Id)?.Number == "CPN-START");
            Assert.Equal(new[] { Pos.CoffeeRefill, Pos.BurgerDrinks }, store.Campaigns.FindAll().Select(c => c.Id).OrderBy(id => id));
        }

        [Fact]
        public void Bus_messages_create_update_and_delete_coupons_and_campaigns()
        {
            using var pos = new Pos();
            var store = pos.Resolve<IStorageService>();
            using var connection = new ConnectionFactory { HostName = "127.0.0.1", UserName = "guest", Password = "guest" }.CreateConnection();
            using var channel = connection.CreateModel();
            void Publish<T>(string type, SyncEvent @event, T entity)
            {
                var properties = channel.CreateBasicProperties();
                properties.Type = type;
                var body = JsonConvert.SerializeObject(new SyncExternalCommand<T> { Event = @event, Entity = entity });
                channel.BasicPublish("marketing.events", $"route.id.{pos.Configuration.SalePointId}", properties, Encoding.UTF8.GetBytes(body));
            }

            var coupon = new Coupon { Id = Guid.NewGuid(), Number = "CPN-BUS", Status = CouponStatus.Issued, Campaigns = new List<CouponCampaign>() };
            Publish("SyncExternalCommandCouponV2", SyncEvent.Create, coupon);
            Pos.WaitFor(() => store.Coupons.FindById(coupon.Id) != null);
            Publish("SyncExternalCommandCouponV2", SyncEvent.Delete, coupon);
            Pos.WaitFor(() => store.Coupons.FindById(coupon.Id) == null);

            var campaign = store.Campaigns.FindById(Pos.CoffeeRefill);
            campaign.Name = "Coffee refill, renamed";
            Publish("SyncExternalCommandMarketingCampaignResponse", SyncEvent.Update, campaign);
            Pos.WaitFor(() => store.Campaigns.FindById(Pos.CoffeeRefill).Name == "Coffee refill, renamed");
        }

        [Fact]
        public void Payment_screen_stores_the_campaigns_the_order_earns_newest_first()
        {
            using var pos = new Pos();
            pos.Run("order 100=2 200=1 201=1");

            pos.Run("payment");

            Assert.Equal(JsonConvert.SerializeObject(new[] { Pos.BurgerDrinks, Pos.CoffeeRefill }),
                pos.Host.Current.ExternalData["MarketingCampaignExtData"]);
        }

        [Fact]
        public void Sale_cheque_prints_the_campaigns_and_the_qr_code_of_a_coupon_created_on_the_service()
        {
            using var pos = new Pos();
            pos.Run("order 100=4");
            pos.Run("payment");

            var receipt = pos.Run("pay");

            Assert.Contains("Two cappuccinos earn a free filter coffee. Valid until", receipt);
            var number = Regex.Match(receipt, @">cpn::(CPN-[0-9A-Z]+)</qrcode>").Groups[1].Value;
            var coupon = pos.ServiceCoupon(number);
            Assert.Equal(CouponStatus.Issued, coupon.Status);
            Assert.Equal(Pos.CoffeeRefill, coupon.Campaigns.Single().MarketingCampaignId);
            Assert.Equal(2, coupon.Campaigns.Single().AvailableUsages);
        }

        [Fact]
        public void Sale_cheque_of_an_order_holding_a_coupon_result_reports_the_usage()
        {
            using var pos = new Pos();
            var coupon = pos.Service.Issue(Request("CPN-USE", Pos.BurgerDrinks, 2));
            pos.Run("order 200=1 300=1");
            PutCouponResult(pos, "CPN-USE", 1);

            pos.Run("pay");

            Pos.WaitFor(() => pos.ServiceCoupon("CPN-USE").Status == CouponStatus.PartiallyRedeemed);
            Assert.Equal(1, pos.ServiceCoupon("CPN-USE").Campaigns.Single().UsageCount);
        }

        [Fact]
        public void Refund_cheque_of_such_an_order_sends_the_refund()
        {
            using var pos = new Pos();
            var coupon = pos.Service.Issue(Request("CPN-REFUND", Pos.BurgerDrinks, 2));
            coupon.Usage(new UsageCoupon { MarketingCampaignId = Pos.BurgerDrinks, UsageCount = 1, UsageOrderNumber = "1" });
            pos.Run("order 300=1");
            PutCouponResult(pos, "CPN-REFUND", 1);

            pos.Run("refund");

            Pos.WaitFor(() => pos.ServiceCoupon("CPN-REFUND").Status == CouponStatus.Issued);
            Assert.Equal(0, pos.ServiceCoupon("CPN-REFUND").Campaigns.Single().UsageCount);
        }

        [Fact]
        public void A_coupon_created_while_the_service_is_down_is_queued_and_sent_after_a_restart()
        {
            using var pos = new Pos();
            pos.Service.Stop();
            pos.Run("order 100=2");
            pos.Run("payment");
            var number = Regex.Match(pos.Run("pay"), @">cpn::(CPN-[0-9A-Z]+)<").Groups[1].Value;
            Assert.Single(pos.Resolve<IStorageService>().Queue.FindAll());

            pos.Host.Dispose();
            pos.Service.Start();
            pos.StartHost();

            Pos.WaitFor(() => pos.Service.Coupons.Any(c => c.Number == number), 30);
            Pos.WaitFor(() => !pos.Resolve<IStorageService>().Queue.FindAll().Any());
        }

        [Fact]
        public void Without_a_config_file_the_default_settings_carry_the_terminal_ids()
        {
            var host = new FrontHost.Host(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName, "menu.json");
            HostContext.IntegrationService = host;
            var terminal = new GeneralTerminalInfo { TerminalsGroupId = Guid.NewGuid(), TerminalId = Guid.NewGuid() };

            var configuration = new PluginConfigurationService(host, terminal).Get();

            Assert.Equal(Guid.Empty, configuration.SalePointId);
            Assert.Equal(terminal.TerminalsGroupId, configuration.TerminalGroupId);
            Assert.Equal(terminal.TerminalId, configuration.TerminalId);
        }
    }
}
