using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Windows.Input;
using Newtonsoft.Json;
using Plugin.App.Enums;
using Plugin.App.Interfaces;
using Plugin.App.Models.Client;
using Plugin.App.Models.Sync;
using Plugin.App.Services;
using Plugin.App.Wpf.ViewModels;
using Plugin.Sdk.Services;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Models;
using Resto.Front.Api;
using Xunit;

namespace Plugin.Tests
{
    /// <summary>The jobs, each run through the plug-in as the host stand-in creates it.</summary>
    public class JobTests
    {
        [Fact]
        public void Start_stores_the_service_coupons_and_campaigns_in_coupon_db()
        {
            // The host is held back so the coupon already exists on the service when the plug-in
            // first syncs; only the startup sync can bring it into the store.
            using var pos = new Pos(startHost: false);
            var coupon = pos.Issue("CPN-START", Pos.CoffeeRefill, 1);

            pos.StartHost();

            var store = pos.Resolve<IStorageService>();
            // The null-conditional covers the polls made before sync has stored the coupon.
            Pos.WaitFor(() => store.Coupons.FindById(coupon.Id)?.Number == "CPN-START");
            // Ids are sorted so the check ignores storage order; the two ids differ only in their
            // last digit, so CoffeeRefill comes first.
            Assert.Equal(new[] { Pos.CoffeeRefill, Pos.BurgerDrinks }, store.Campaigns.FindAll().Select(c => c.Id).OrderBy(id => id));
        }

        [Fact]
        public void Bus_messages_create_update_and_delete_coupons_and_campaigns()
        {
            using var pos = new Pos();
            var store = pos.Resolve<IStorageService>();
            var coupon = new Coupon { Id = Guid.NewGuid(), Number = "CPN-BUS", Status = CouponStatus.Issued, Campaigns = new List<CouponCampaign>() };
            pos.Publish("SyncExternalCommandCouponV2", SyncEvent.Create, coupon);
            // Waiting for the create before publishing the delete keeps the test from depending on
            // the order in which the plug-in handles the two messages.
            Pos.WaitFor(() => store.Coupons.FindById(coupon.Id) != null);
            pos.Publish("SyncExternalCommandCouponV2", SyncEvent.Delete, coupon);
            Pos.WaitFor(() => store.Coupons.FindById(coupon.Id) == null);

            // The stored campaign is renamed and sent back as an Update, so every other field
            // matches what the plug-in already holds.
            var campaign = store.Campaigns.FindById(Pos.CoffeeRefill);
            campaign.Name = "Coffee refill, renamed";
            pos.Publish("SyncExternalCommandMarketingCampaignResponse", SyncEvent.Update, campaign);
            Pos.WaitFor(() => store.Campaigns.FindById(Pos.CoffeeRefill).Name == "Coffee refill, renamed");
        }

        [Fact]
        public void Payment_screen_stores_the_campaigns_the_order_earns_newest_first()
        {
            using var pos = new Pos();
            pos.Run("order 100=2 200=1 201=1");

            // The payment command is what stores the earned campaigns on the order.
            pos.Run("payment");

            // Only the id order is checked: BurgerDrinks is expected before CoffeeRefill, as the
            // test name says newest first.
            Assert.Equal(JsonConvert.SerializeObject(new[] { Pos.BurgerDrinks, Pos.CoffeeRefill }),
                pos.Host.Current.ExternalData["MarketingCampaignExtData"]);
        }

        [Fact]
        public void Sale_cheque_prints_the_campaigns_and_the_qr_code_of_a_coupon_created_on_the_service()
        {
            using var pos = new Pos();
            pos.Run("order 100=4");
            pos.Run("payment");

            // Run returns only the text printed after the command started, so this is the receipt
            // alone.
            var receipt = pos.Run("pay");

            Assert.Contains("Two cappuccinos earn a free filter coffee. Valid until", receipt);
            // QrCode returns an empty string when the receipt has no code, and ServiceCoupon would
            // then throw from Single.
            var number = Pos.QrCode(receipt);
            var coupon = pos.ServiceCoupon(number);
            Assert.Equal(CouponStatus.Issued, coupon.Status);
            Assert.Equal(Pos.CoffeeRefill, coupon.Campaigns.Single().MarketingCampaignId);
            // With four units of item 100 on the order, the coupon created on the service carries
            // 2 available usages.
            Assert.Equal(2, coupon.Campaigns.Single().AvailableUsages);
        }

        [Fact]
        public void Sale_cheque_of_an_order_holding_a_coupon_result_reports_the_usage()
        {
            using var pos = new Pos();
            pos.Issue("CPN-USE", Pos.BurgerDrinks, 2);
            pos.Run("order 200=1 300=1");
            // The dialog's result is written straight onto the order, so payment sees a coupon
            // with one drink used without any dialog being opened.
            pos.PutCouponResult("CPN-USE", 1);

            pos.Run("pay");

            // One of the two issued usages is spent, so the expected status is PartiallyRedeemed,
            // not fully redeemed.
            Pos.WaitFor(() => pos.ServiceCoupon("CPN-USE").Status == CouponStatus.PartiallyRedeemed);
            Assert.Equal(1, pos.ServiceCoupon("CPN-USE").Campaigns.Single().UsageCount);
        }

        [Fact]
        public void Refund_cheque_of_such_an_order_sends_the_refund()
        {
            using var pos = new Pos();
            var coupon = pos.Issue("CPN-REFUND", Pos.BurgerDrinks, 2);
            // The usage is recorded on the service first, so the refund has a usage to undo;
            // afterwards the count should return from 1 to 0.
            coupon.Usage(new UsageCoupon { MarketingCampaignId = Pos.BurgerDrinks, UsageCount = 1, UsageOrderNumber = "1" });
            pos.Run("order 300=1");
            pos.PutCouponResult("CPN-REFUND", 1);

            pos.Run("refund");

            Pos.WaitFor(() => pos.ServiceCoupon("CPN-REFUND").Status == CouponStatus.Issued);
            Assert.Equal(0, pos.ServiceCoupon("CPN-REFUND").Campaigns.Single().UsageCount);
        }

        [Fact]
        public void A_coupon_created_while_the_service_is_down_is_queued_and_sent_after_a_restart()
        {
            using var pos = new Pos();
            // With the service stopped, sending the coupon fails and exactly one entry must wait
            // in the local queue.
            pos.Service.Stop();
            pos.Run("order 100=2");
            pos.Run("payment");
            var number = Pos.QrCode(pos.Run("pay"));
            Assert.Single(pos.Resolve<IStorageService>().Queue.FindAll());

            // The host is restarted so the plug-in sends the queue on startup; the wait allows 30
            // s instead of 15.
            pos.Host.Dispose();
            pos.Service.Start();
            pos.StartHost();

            Pos.WaitFor(() => pos.Service.Coupons.Any(c => c.Number == number), 30);
            Pos.WaitFor(() => !pos.Resolve<IStorageService>().Queue.FindAll().Any());
        }

        [Fact]
        public void Scanning_a_coupon_opens_the_add_position_dialog_and_stores_the_choice_on_the_order()
        {
            using var pos = new Pos();
            pos.Issue("CPN-SCAN", Pos.BurgerDrinks, 2);
            pos.Run("order 200=1");
            AddedProductToOrderViewModel dialog = null;
            // The handler runs when the dialog is shown: it selects two of item 301 and applies,
            // as a cashier would.
            pos.OnDialog(viewModel =>
            {
                dialog = (AddedProductToOrderViewModel)viewModel;
                dialog.CouponDetails.Single().PositionList.Single(p => p.Sku == "301").SelectedCount = 2;
                ((ICommand)dialog.ApplyCommand).Execute(null);
            });

            // The scan is in lower case, yet the results below expect the upper-case coupon
            // number.
            pos.Run("scan cpn::cpn-scan");

            Assert.Equal(new[] { "Lemonade", "Iced tea" }, dialog.CouponDetails.Single().PositionList.Select(p => p.Name));
            var order = pos.Host.Current;
            Assert.Equal("refill", order.Items.Single(i => i.Product.Number == "301" && i.Amount == 2).Comment);
            Assert.Equal("{\"coupon\":\"CPN-SCAN\",\"items_qty\":2}", order.ExternalData["refill_data"]);
            var result = JsonConvert.DeserializeObject<AddPositionResult>(order.ExternalData["CouponExtData"]);
            Assert.Equal(("CPN-SCAN", Pos.BurgerDrinks, 2), (result.CouponNumber, result.Entities.Single().MarketingCampaignId, result.Entities.Single().SelectedCount));
        }

        [Fact]
        public void Scan_coupon_button_takes_the_code_from_the_scan_dialogs()
        {
            using var pos = new Pos();
            pos.Issue("CPN-BUTTON", Pos.BurgerDrinks, 2);
            pos.Run("order 200=1");
            var dialogs = new List<object>();
            pos.OnDialog(viewModel =>
            {
                dialogs.Add(viewModel);
                if (viewModel is ScanHandlingViewModel)
                    ((ISubject<string>)pos.Host.BarcodeScanned).OnNext("cpn::CPN-BUTTON");
            });

            pos.Run("button Scan coupon");

            // Each dialog type is recorded as it appears, so this also checks the order of the
            // three dialogs.
            Assert.Equal(new[] { typeof(ScanRequestHandlingViewModel), typeof(ScanHandlingViewModel), typeof(AddedProductToOrderViewModel) },
                dialogs.Select(d => d.GetType()));
            Assert.Contains("CPN-BUTTON", pos.Host.Current.ExternalData["CouponExtData"]);
        }

        [Fact]
        public void Configuration_button_shows_the_address_and_saved_settings_reach_the_service_client_and_sync()
        {
            using var pos = new Pos();
            ConfigurationPluginViewModel dialog = null;
            // The cast assumes the only dialog shown is the configuration one; any other would
            // throw inside the handler.
            pos.OnDialog(viewModel => dialog = (ConfigurationPluginViewModel)viewModel);
            pos.Run("button [Coupon service] Configuration");
            Assert.Equal(pos.Configuration.HostName, dialog.Address);

            pos.Configuration.TerminalId = Guid.NewGuid();
            pos.Configuration.SalePointId = Guid.NewGuid();
            pos.Resolve<RemoteConfigurationService<PluginConfiguration>>().Save(pos.Configuration);

            var coupon = new Coupon { Id = Guid.NewGuid(), Number = "CPN-MOVED", Status = CouponStatus.Issued, Campaigns = new List<CouponCampaign>() };
            // Publish routes on the new SalePointId, and messages sent before the plug-in binds
            // that route are lost, so the create is repeated until the coupon arrives.
            Pos.WaitFor(() =>
            {
                pos.Publish("SyncExternalCommandCouponV2", SyncEvent.Create, coupon);
                Thread.Sleep(200);
                return pos.Resolve<IStorageService>().Coupons.FindById(coupon.Id) != null;
            });
            pos.Run("order 100=2");
            pos.Run("payment");
            var number = Pos.QrCode(pos.Run("pay"));
            // A coupon created after saving must carry the new TerminalId, which shows the service
            // client uses the saved settings.
            Assert.Equal(pos.Configuration.TerminalId, pos.ServiceCoupon(number).TerminalId);
        }

        [Fact]
        public void Without_a_config_file_the_default_settings_carry_the_terminal_ids()
        {
            // A new, empty temporary directory holds no configuration file, so the service has to
            // fall back to its defaults.
            var host = new FrontHost.Host(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName, "menu.json");
            HostContext.IntegrationService = host;
            var terminal = new GeneralTerminalInfo { TerminalsGroupId = Guid.NewGuid(), TerminalId = Guid.NewGuid() };

            var configuration = new PluginConfigurationService(host, terminal).Get();

            // The default gives no sale point; only the group and terminal ids come from the
            // terminal info.
            Assert.Equal(Guid.Empty, configuration.SalePointId);
            Assert.Equal(terminal.TerminalsGroupId, configuration.TerminalGroupId);
            Assert.Equal(terminal.TerminalId, configuration.TerminalId);
        }
    }
}
