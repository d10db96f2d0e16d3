/*
 * Runs the coupon plug-in end to end through Pos. Each test drives host commands such as order,
 * payment, pay, scan, refund and delivery. It then reads the printed receipts and error text, the
 * order's external data, the plug-in's local storage and queue, and the coupon service's coupons.
 * Campaigns are changed by publishing sync messages and waiting until the plug-in holds them.
 * Dialogs are either answered through OnDialog or resolved from the Autofac container with chosen
 * parameters. Some tests start the host only after editing the configuration file or the storage
 * file, so that startup sync runs against that state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Input;
using Autofac;
using Newtonsoft.Json;
using Plugin.App.Enums;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Client;
using Plugin.App.Models.Sync;
using Plugin.App.Services;
using Plugin.App.Wpf.ViewModels;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Editors;
using Resto.Front.Api.UI;
using Xunit;

namespace Plugin.Tests
{
    /// <summary>The rules, branches and error paths the jobs rest on, through the plug-in in the host stand-in.</summary>
    public class PluginRuleTests
    {
        /// <summary>
        /// Builds an active, one-use campaign that needs two units of the trigger SKU and redeems
        /// one SKU, with a fixed creation date that tests shift to order campaigns by age.
        /// </summary>
        private static MarketingCampaign Campaign(string name, string trigger, string redeem) => new()
        {
            Id = Guid.NewGuid(),
            Name = name,
            IsActive = true,
            AvailableUsageAmount = 1,
            TriggerPosition = new Dictionary<string, int> { { trigger, 2 } },
            RedeemPosition = new[] { redeem },
            CreateAt = new DateTimeOffset(2026, 3, 1, 0, 0, 0, TimeSpan.Zero),
        };

        [Fact]
        public void Campaigns_consume_their_triggers_newest_first_and_an_order_that_earns_none_stores_nothing()
        {
            // Each test gets its own Pos, whose disposal stops the host and the service and
            // restores the console.
            using var pos = new Pos();
            var club = Campaign("Cappuccino club", "100", "100");
            pos.PublishCampaign(club);
            var retired = Campaign("Retired club", "100", "100");
            retired.IsActive = false;
            retired.CreateAt = club.CreateAt.AddDays(1);
            pos.PublishCampaign(retired);

            // With three units of SKU 100, the stored list holds only the club. The club takes two
            // of the units, the retired campaign is skipped for being inactive though it is a day
            // newer, and nothing else is earned from what is left.
            pos.Run("order 100=3");
            pos.Run("payment");
            Assert.Equal(JsonConvert.SerializeObject(new[] { club.Id }), pos.Host.Current.ExternalData["MarketingCampaignExtData"]);

            // An order that earns no campaign leaves no key at all, rather than an empty list.
            pos.Run("order 100=1 200=1");
            pos.Run("payment");
            Assert.False(pos.Host.Current.ExternalData.ContainsKey("MarketingCampaignExtData"));
        }

        [Fact]
        public void Receipt_has_no_coupon_without_active_earned_campaigns_and_a_reprint_reuses_the_coupon()
        {
            using var pos = new Pos();
            pos.Run("order 200=1");
            pos.Run("payment");
            // An empty center block is what the receipt prints when there is no coupon.
            Assert.Contains("<center />", pos.Run("pay"));

            pos.Run("order 100=2");
            pos.Run("payment");
            // Two units of SKU 100 earn a coupon. Printing the same order again must show the same
            // number and must not issue a second coupon at the service.
            var number = Pos.QrCode(pos.Run("pay"));
            Assert.Equal(number, Pos.QrCode(pos.Run("pay")));
            Assert.Equal(number, pos.Service.Coupons.Single().Number);

            // Deactivating the coffee refill through sync makes the same order earn nothing, so
            // the receipt has no coupon and the service still holds one.
            var coffee = pos.Resolve<IStorageService>().Campaigns.FindById(Pos.CoffeeRefill);
            coffee.IsActive = false;
            pos.PublishCampaign(coffee);
            pos.Run("order 100=2");
            pos.Run("payment");
            Assert.Contains("<center />", pos.Run("pay"));
            Assert.Single(pos.Service.Coupons);
        }

        [Fact]
        public void Scans_are_refused_with_their_own_message_and_a_cancelled_dialog_leaves_the_order_as_it_was()
        {
            using var pos = new Pos();
            // Each of these coupons is given a status that the scan must refuse.
            pos.Issue("CPN-DONE", Pos.BurgerDrinks, 1).Status = CouponStatus.Redeemed;
            pos.Issue("CPN-OLD", Pos.BurgerDrinks, 1).Status = CouponStatus.Expired;
            pos.Issue("CPN-OFF", Pos.BurgerDrinks, 1).Status = CouponStatus.NotActive;
            // The dessert campaign redeems SKU 999, which the menu lacks, so its coupon is refused
            // for availability rather than status.
            var dessert = Campaign("Dessert", "200", "999");
            pos.PublishCampaign(dessert);
            pos.Issue("CPN-DESSERT", dessert.Id, 1);
            pos.Issue("CPN-CANCEL", Pos.BurgerDrinks, 1);
            pos.Run("order 200=1");
            // Every add-position dialog shown is cancelled, as a cashier pressing cancel would.
            pos.OnDialog(viewModel => ((ICommand)((AddedProductToOrderViewModel)viewModel).CancelCommand).Execute(null));

            // A scan without the cpn:: prefix is not read as a coupon number at all. Each other
            // refusal prints its own COUPON ERROR text.
            Assert.Contains("COUPON ERROR: This scan result is not a valid coupon.", pos.Run("scan 4607001234567"));
            Assert.Contains("COUPON ERROR: Coupon [NOPE] not found.", pos.Run("scan cpn::NOPE"));
            Assert.Contains("COUPON ERROR: The Coupon CPN-DONE coupon was fully redeemed.", pos.Run("scan cpn::CPN-DONE"));
            Assert.Contains("COUPON ERROR: The Coupon CPN-OLD expired at", pos.Run("scan cpn::CPN-OLD"));
            Assert.Contains("COUPON ERROR: The Coupon CPN-OFF is not active.", pos.Run("scan cpn::CPN-OFF"));
            Assert.Contains("COUPON ERROR: Dishes with SKU `999` are not available in the outlet.", pos.Run("scan cpn::CPN-DESSERT"));
            // A cancelled dialog prints no error, and the order is left with no external data.
            Assert.DoesNotContain("COUPON ERROR", pos.Run("scan cpn::CPN-CANCEL"));
            Assert.Empty(pos.Host.Current.ExternalData);
        }

        [Fact]
        public void A_coupon_with_an_unknown_campaign_still_offers_the_refills_of_its_known_one()
        {
            using var pos = new Pos();
            // One campaign on this coupon has a random id the plug-in does not know, and the other
            // is the burger campaign with two drinks.
            pos.Service.Issue(new CreateCouponRequest
            {
                Number = "CPN-MIXED",
                Campaigns = new List<Campaign> { new() { ActionId = Guid.NewGuid(), AvailableCount = 1 }, new() { ActionId = Pos.BurgerDrinks, AvailableCount = 2 } }
            });
            pos.Run("order 200=1");
            AddedProductToOrderViewModel dialog = null;
            pos.OnDialog(viewModel => dialog = (AddedProductToOrderViewModel)viewModel);

            // The unknown campaign is dropped rather than failing the scan, so the dialog lists
            // only the burger campaign.
            Assert.DoesNotContain("COUPON ERROR", pos.Run("scan cpn::CPN-MIXED"));
            Assert.Equal(Pos.BurgerDrinks, dialog.CouponDetails.Single().MarketingCampaignId);
        }

        [Fact]
        public void Refused_refills_reach_the_error_callback_and_not_the_result()
        {
            using var pos = new Pos();
            pos.Run("order 200=1");
            // A single refill detail for one Lemonade, using the id of the host product with SKU
            // 300.
            var detail = new CouponDetail { MarketingCampaignId = Pos.BurgerDrinks, AvailableCount = 2 };
            detail.PositionList.Add(new PositionEntity { Id = pos.Host.GetProducts().Single(p => p.Number == "300").Id, Sku = "300", Name = "Lemonade" });
            var errors = new List<Exception>();
            AddPositionResult result = null;
            // The dialog is resolved with RefusingHost as its operation service, so submitting
            // throws. Result and OnError are both captured.
            var dialog = pos.Host.Plugin.Container.Resolve<AddedProductToOrderViewModel>(
                new TypedParameter(typeof(IScreen), new AppRouterScreen()),
                new NamedParameter("operationService", new RefusingHost(pos.Host)),
                new NamedParameter("credentials", pos.Host),
                new NamedParameter("aggregate", new AddedProductAggregate { CouponDetailList = new[] { detail }, Result = r => result = r, OnError = errors.Add, Order = pos.Host.Current }));
            // Choosing one drink gives Apply a change to submit.
            dialog.CouponDetails.Single().PositionList.Single().SelectedCount = 1;

            ((ICommand)dialog.ApplyCommand).Execute(null);

            // The submit exception goes to OnError with its message, and Result is never called.
            Assert.Null(result);
            Assert.Equal("The order can no longer be changed.", errors.Single().Message);
        }

        [Fact]
        public void The_scan_dialog_takes_each_scan_once_and_none_after_it_is_disposed()
        {
            using var pos = new Pos();
            var screen = new AppRouterScreen();
            var scans = new List<string>();
            // The scan dialog is resolved with scans.Add as the callback that receives each scan.
            var dialog = pos.Host.Plugin.Container.Resolve<ScanHandlingViewModel>(
                new TypedParameter(typeof(IScreen), screen),
                new NamedParameter("scanValue", (Action<string>)scans.Add),
                new NamedParameter("onError", (Action<Exception>)(_ => { })));
            // Pushing the same dialog twice must not make it take the next scan twice.
            screen.Router.NavigationStack.Add(dialog);
            screen.Router.NavigationStack.Add(dialog);
            ((ISubject<string>)pos.Host.BarcodeScanned).OnNext("cpn::ONCE");

            // After Dispose, pushing the dialog again does not resubscribe it, so the later scan
            // is not taken.
            dialog.Dispose();
            screen.Router.NavigationStack.Add(dialog);
            ((ISubject<string>)pos.Host.BarcodeScanned).OnNext("cpn::AFTER");

            Assert.Equal(new[] { "cpn::ONCE" }, scans);
        }

        [Fact]
        public void Start_downloads_coupons_and_campaigns_while_the_broker_is_unreachable()
        {
            using var pos = new Pos(startHost: false);
            // Port 1 makes the broker connection fail. The file is rewritten before the host
            // starts, so the plug-in reads this port.
            pos.Configuration.MessageBusPort = 1;
            File.WriteAllText(Path.Combine(pos.DataDirectory, "coupon_service_conf.json"), JsonConvert.SerializeObject(pos.Configuration));

            // StartHost itself waits for the two campaigns and throws TimeoutException otherwise,
            // so the campaigns arrive from the coupon service without the broker.
            pos.StartHost();

            Assert.Equal(2, pos.Resolve<IStorageService>().Campaigns.Count());
        }

        [Fact]
        public void A_request_queued_when_the_settings_change_is_sent_once()
        {
            using var pos = new Pos();
            // With the service stopped, the printed coupon cannot reach it, yet the receipt still
            // carries its number.
            pos.Service.Stop();
            pos.Run("order 100=2");
            pos.Run("payment");
            var number = Pos.QrCode(pos.Run("pay"));

            // Saving the configuration starts a second coupon sync, seen as a second "Sync coupon
            // started" in the output.
            pos.Resolve<RemoteConfigurationService<PluginConfiguration>>().Save(pos.Configuration);
            Pos.WaitFor(() => Regex.Matches(pos.Output, "Sync coupon started").Count == 2);
            // Once the service is back, the queued coupon arrives. The 11-second sleep leaves room
            // for another send round before the queue is checked.
            pos.Service.Start();

            Pos.WaitFor(() => pos.Service.Coupons.Any(c => c.Number == number), 30);
            Thread.Sleep(11000);
            Assert.Empty(pos.Resolve<IStorageService>().Queue.FindAll());
        }

        [Fact]
        public void Queued_usage_and_refund_are_resent_to_their_own_paths()
        {
            using var pos = new Pos(startHost: false);
            // The refunded coupon is fully used on the service side, so its refund has something
            // to give back.
            var used = pos.Issue("CPN-QUEUED-USE", Pos.BurgerDrinks, 2);
            var refunded = pos.Issue("CPN-QUEUED-REFUND", Pos.BurgerDrinks, 2);
            refunded.Usage(new UsageCoupon { MarketingCampaignId = Pos.BurgerDrinks, UsageCount = 2, UsageOrderNumber = "1" });
            // The plug-in's database file is opened directly and closed before the host starts, so
            // that startup sync finds these entries.
            using (var store = new StorageService(Path.Combine(pos.DataDirectory, "coupon.db")))
            {
                // A usage of one and a refund of two, each tied to its coupon id and its queue
                // type.
                store.Enqueue(new[] { new UpdateCouponRequest { MarketingCampaignId = Pos.BurgerDrinks, UsageCount = 1, UsageOrderNumber = "5" } }, used.Id, QueueType.Update);
                store.Enqueue(new[] { new RefundCouponRequest { MarketingCampaignId = Pos.BurgerDrinks, UsageCount = 2, UsageOrderNumber = "6" } }, refunded.Id, QueueType.Refund);
            }

            pos.StartHost();

            // The refund brings its coupon back to Issued, and the usage of one of two leaves the
            // other PartiallyRedeemed, so each went to its own path.
            Pos.WaitFor(() => pos.ServiceCoupon("CPN-QUEUED-REFUND").Status == CouponStatus.Issued, 30);
            Assert.Equal(CouponStatus.PartiallyRedeemed, pos.ServiceCoupon("CPN-QUEUED-USE").Status);
            Assert.Empty(pos.Resolve<IStorageService>().Queue.FindAll());
        }

        [Fact]
        public void Delivery_cheque_computes_its_campaigns_at_print_time_and_neither_redeems_nor_refunds()
        {
            using var pos = new Pos();
            // The coupon has two drinks with one already used.
            pos.Issue("CPN-DELIVERY", Pos.BurgerDrinks, 2)
               .Usage(new UsageCoupon { MarketingCampaignId = Pos.BurgerDrinks, UsageCount = 1, UsageOrderNumber = "1" });
            pos.Run("delivery 200=1 201=1 300=1");
            // Puts one drink of this coupon on the delivery order, as an applied dialog would.
            pos.PutCouponResult("CPN-DELIVERY", 1);

            var receipt = pos.Run("pay");
            pos.Run("refund");

            // The receipt names the earned burger campaign. The service has one coupon more than
            // was issued here, the old coupon's usage stays at one after pay and refund, and
            // nothing is left queued.
            Assert.Contains("A burger with fries earns two cold drinks.", receipt);
            Assert.Equal(2, pos.Service.Coupons.Count);
            Assert.Equal(1, pos.ServiceCoupon("CPN-DELIVERY").Campaigns.Single().UsageCount);
            Assert.Empty(pos.Resolve<IStorageService>().Queue.FindAll());
        }

        /// <summary>The host, refusing every change to the order, as it does for an order that can no longer be changed.</summary>
        private sealed class RefusingHost : IOperationService
        {
            /// <summary>
            /// Lookups and edit sessions are passed to this host, so the dialog can build its
            /// changes before submitting.
            /// </summary>
            private readonly IOperationService _host;

            public RefusingHost(IOperationService host) => _host = host;

            public IProduct GetProductById(Guid productId) => _host.GetProductById(productId);
            public IEditSession CreateEditSession() => _host.CreateEditSession();
            /// <summary>
            /// Only submitting is refused, with the message that the test expects in OnError.
            /// </summary>
            public void SubmitChanges(IEditSession editSession, ICredentials credentials) => throw new InvalidOperationException("The order can no longer be changed.");
            /// <summary>
            /// The remaining members are not passed through and throw NotSupportedException.
            /// </summary>
            public ICredentials Authenticate(string pin) => throw new NotSupportedException();
            public IRestaurant GetHostRestaurant() => throw new NotSupportedException();
            public ITerminal GetHostTerminal() => throw new NotSupportedException();
            public IReadOnlyList<IProduct> GetProducts() => throw new NotSupportedException();
            public IOrder TryGetOrderById(Guid orderId) => throw new NotSupportedException();
            public IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder, IOperationService, IViewManager)> callback) => throw new NotSupportedException();
            public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager, IReceiptPrinter)> callback) => throw new NotSupportedException();
            public IDisposable AddChequeTaskProcessor(IChequeTaskProcessor processor) => throw new NotSupportedException();
        }
    }
}
