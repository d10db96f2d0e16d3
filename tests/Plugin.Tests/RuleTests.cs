/*
 * Checks the coupon state rules and the string helpers without a host. It covers how Coupon.Usage
 * moves a coupon through its statuses and what it refuses, how CouponCampaign.ApplyUsage keeps its
 * limit, and how StringHelper and CouponHelper build URLs and coupon numbers.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Plugin.App.Enums;
using Plugin.App.Helpers;
using Plugin.App.Models.Client;
using Xunit;

namespace Plugin.Tests
{
    public class CouponRuleTests
    {
        /// <summary>
        /// Shared by the Coupon and Usage builders, so that a usage without an explicit campaign
        /// matches the coupon's one campaign.
        /// </summary>
        private static readonly Guid CampaignId = Guid.NewGuid();

        private static Coupon Coupon(CouponStatus status, int available = 2) => new()
        {
            Number = "CPN-1",
            Status = status,
            Campaigns = new List<CouponCampaign> { new() { MarketingCampaignId = CampaignId, AvailableUsages = available } }
        };

        private static UsageCoupon Usage(int count, Guid? campaignId = null) => new()
        {
            MarketingCampaignId = campaignId ?? CampaignId,
            UsageCount = count,
            UsageOrderNumber = "7",
            UsageTerminalId = Guid.NewGuid()
        };

        /// <summary>
        /// With two usages available, the first usage of one gives PartiallyRedeemed (one of two)
        /// and the second gives Redeemed (two of two). The order number of the last usage is kept
        /// on the campaign.
        /// </summary>
        [Fact]
        public void Usage_moves_an_issued_coupon_to_partially_redeemed_then_redeemed()
        {
            var coupon = Coupon(CouponStatus.Issued);

            coupon.Usage(Usage(1));
            Assert.Equal(CouponStatus.PartiallyRedeemed, coupon.Status);
            Assert.Equal("7", ((List<CouponCampaign>)coupon.Campaigns)[0].LastUsageOrderNumber);

            coupon.Usage(Usage(1));
            Assert.Equal(CouponStatus.Redeemed, coupon.Status);
        }

        /// <summary>
        /// A new or expired coupon is refused with InvalidOperationException, and its usage count
        /// stays at zero.
        /// </summary>
        [Theory]
        [InlineData(CouponStatus.New)]
        [InlineData(CouponStatus.Expired)]
        public void Usage_refuses_a_new_or_expired_coupon(CouponStatus status)
        {
            var coupon = Coupon(status);

            Assert.Throws<InvalidOperationException>(() => coupon.Usage(Usage(1)));
            Assert.Equal(0, ((List<CouponCampaign>)coupon.Campaigns)[0].UsageCount);
        }

        /// <summary>
        /// A count of zero is out of range, and an unknown campaign is refused. Neither refusal
        /// changes the status.
        /// </summary>
        [Fact]
        public void Usage_refuses_a_count_below_one_and_a_campaign_the_coupon_lacks()
        {
            var coupon = Coupon(CouponStatus.Issued);

            Assert.Throws<ArgumentOutOfRangeException>(() => coupon.Usage(Usage(0)));
            Assert.Throws<InvalidOperationException>(() => coupon.Usage(Usage(1, Guid.NewGuid())));
            Assert.Equal(CouponStatus.Issued, coupon.Status);
        }

        /// <summary>
        /// One used plus two asked is three, which is past the limit of two, so it throws and
        /// leaves both the count and the last usage date untouched.
        /// </summary>
        [Fact]
        public void ApplyUsage_past_the_limit_throws_and_keeps_the_count()
        {
            var campaign = new CouponCampaign { AvailableUsages = 2, UsageCount = 1 };

            Assert.ThrowsAny<Exception>(() => campaign.ApplyUsage("1", Guid.NewGuid(), 2));
            Assert.Equal(1, campaign.UsageCount);
            Assert.Null(campaign.LastUsageDate);
        }
    }

    public class HelperTests
    {
        /// <summary>
        /// A bare host gets https. The slash between host and path is not doubled, and a blank host
        /// throws ArgumentException.
        /// </summary>
        [Fact]
        public void FormatePath_adds_the_default_scheme_and_joins_the_path()
        {
            Assert.Equal("https://coupons.example/api/v1/x", StringHelper.FormatePath("coupons.example", "/api/v1/x"));
            Assert.Equal("http://127.0.0.1:5080/api/v2/coupons?Number=A", StringHelper.FormatePath("http://127.0.0.1:5080/", "/api/v2/coupons?Number=A"));
            Assert.Throws<ArgumentException>(() => StringHelper.FormatePath(" ", "/api"));
        }

        /// <summary>
        /// Input is trimmed and a missing scheme becomes https, while an explicit port is kept.
        /// Empty input and a bad scheme return false with a null host.
        /// </summary>
        [Fact]
        public void TryNormalize_takes_a_bare_host_or_a_full_url_and_refuses_the_rest()
        {
            Assert.True(StringHelper.TryNormalize(" coupons.example ", out var uri, out var host));
            Assert.Equal("https://coupons.example/", uri.AbsoluteUri);
            Assert.Equal("coupons.example", host);

            Assert.True(StringHelper.TryNormalize("http://10.1.2.3:5080/api", out uri, out host));
            Assert.Equal("10.1.2.3", host);
            Assert.Equal(5080, uri.Port);

            Assert.True(StringHelper.TryNormalize("coupons.example:5080", out uri, out host));
            Assert.Equal(("coupons.example", 5080), (host, uri.Port));

            Assert.False(StringHelper.TryNormalize("", out _, out _));
            Assert.False(StringHelper.TryNormalize("bad scheme://host", out _, out host));
            Assert.Null(host);
        }

        /// <summary>
        /// The id after the prefix is 10 to 13 base36 characters, and with no argument the prefix
        /// is CPN.
        /// </summary>
        [Fact]
        public void Generate_gives_the_prefix_and_a_base36_id_that_differs_each_time()
        {
            var first = CouponHelper.Generate("MCPN");
            var second = CouponHelper.Generate("MCPN");

            Assert.Matches(new Regex("^MCPN-[0-9A-Z]{10,13}$"), first);
            Assert.NotEqual(first, second);
            Assert.StartsWith("CPN-", CouponHelper.Generate());
        }
    }
}
