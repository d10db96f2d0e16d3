using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Input;
using Newtonsoft.Json;
using Plugin.App.Enums;
using Plugin.App.Interfaces;
using Plugin.App.Models.Client;
using Plugin.App.Services;
using Plugin.App.Wpf.ViewModels;
using Xunit;

namespace Plugin.Tests
{
    /// <summary>The rules, branches and error paths the jobs rest on, through the plug-in in the host stand-in.</summary>
    public class PluginRuleTests
    {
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
            using var pos = new Pos();
            var club = Campaign("Cappuccino club", "100", "100");
            pos.PublishCampaign(club);

            pos.Run("order 100=3");
            pos.Run("payment");
            Assert.Equal(JsonConvert.SerializeObject(new[] { club.Id }), pos.Host.Current.ExternalData["MarketingCampaignExtData"]);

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
            Assert.Contains("<center />", pos.Run("pay"));

            pos.Run("order 100=2");
            pos.Run("payment");
            var number = Pos.QrCode(pos.Run("pay"));
            Assert.Equal(number, Pos.QrCode(pos.Run("pay")));
            Assert.Equal(number, pos.Service.Coupons.Single().Number);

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
            pos.Issue("CPN-DONE", Pos.BurgerDrinks, 1).Status = CouponStatus.Redeemed;
            pos.Issue("CPN-OLD", Pos.BurgerDrinks, 1).Status = CouponStatus.Expired;
            pos.Issue("CPN-OFF", Pos.BurgerDrinks, 1).Status = CouponStatus.NotActive;
            var dessert = Campaign("Dessert", "200", "999");
            pos.PublishCampaign(dessert);
            pos.Issue("CPN-DESSERT", dessert.Id, 1);
            pos.Issue("CPN-CANCEL", Pos.BurgerDrinks, 1);
            pos.Run("order 200=1");
            pos.OnDialog(viewModel => ((ICommand)((AddedProductToOrderViewModel)viewModel).CancelCommand).Execute(null));

            Assert.Contains("COUPON ERROR: This scan result is not a valid coupon.", pos.Run("scan 4607001234567"));
            Assert.Contains("COUPON ERROR: Coupon [NOPE] not found.", pos.Run("scan cpn::NOPE"));
            Assert.Contains("COUPON ERROR: The Coupon CPN-DONE coupon was fully redeemed.", pos.Run("scan cpn::CPN-DONE"));
            Assert.Contains("COUPON ERROR: The Coupon CPN-OLD expired at", pos.Run("scan cpn::CPN-OLD"));
            Assert.Contains("COUPON ERROR: The Coupon CPN-OFF is not active.", pos.Run("scan cpn::CPN-OFF"));
            Assert.Contains("COUPON ERROR: Dishes with SKU `999` are not available in the outlet.", pos.Run("scan cpn::CPN-DESSERT"));
            Assert.DoesNotContain("COUPON ERROR", pos.Run("scan cpn::CPN-CANCEL"));
            Assert.Empty(pos.Host.Current.ExternalData);
        }

        [Fact]
        public void Queued_usage_and_refund_are_resent_to_their_own_paths()
        {
            using var pos = new Pos(startHost: false);
            var used = pos.Issue("CPN-QUEUED-USE", Pos.BurgerDrinks, 2);
            var refunded = pos.Issue("CPN-QUEUED-REFUND", Pos.BurgerDrinks, 2);
            refunded.Usage(new UsageCoupon { MarketingCampaignId = Pos.BurgerDrinks, UsageCount = 2, UsageOrderNumber = "1" });
            using (var store = new StorageService(Path.Combine(pos.DataDirectory, "coupon.db")))
            {
                store.Enqueue(new[] { new UpdateCouponRequest { MarketingCampaignId = Pos.BurgerDrinks, UsageCount = 1, UsageOrderNumber = "5" } }, used.Id, QueueType.Update);
                store.Enqueue(new[] { new RefundCouponRequest { MarketingCampaignId = Pos.BurgerDrinks, UsageCount = 2, UsageOrderNumber = "6" } }, refunded.Id, QueueType.Refund);
            }

            pos.StartHost();

            Pos.WaitFor(() => pos.ServiceCoupon("CPN-QUEUED-REFUND").Status == CouponStatus.Issued, 30);
            Assert.Equal(CouponStatus.PartiallyRedeemed, pos.ServiceCoupon("CPN-QUEUED-USE").Status);
            Assert.Empty(pos.Resolve<IStorageService>().Queue.FindAll());
        }

        [Fact]
        public void Delivery_cheque_computes_its_campaigns_at_print_time_and_neither_redeems_nor_refunds()
        {
            using var pos = new Pos();
            pos.Issue("CPN-DELIVERY", Pos.BurgerDrinks, 2)
               .Usage(new UsageCoupon { MarketingCampaignId = Pos.BurgerDrinks, UsageCount = 1, UsageOrderNumber = "1" });
            pos.Run("delivery 200=1 201=1 300=1");
            pos.PutCouponResult("CPN-DELIVERY", 1);

            var receipt = pos.Run("pay");
            pos.Run("refund");

            Assert.Contains("A burger with fries earns two cold drinks.", receipt);
            Assert.Equal(2, pos.Service.Coupons.Count);
            Assert.Equal(1, pos.ServiceCoupon("CPN-DELIVERY").Campaigns.Single().UsageCount);
            Assert.Empty(pos.Resolve<IStorageService>().Queue.FindAll());
        }
    }
}
