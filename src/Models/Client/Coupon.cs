/*
 * Holds a coupon with its per-campaign usage counters and applies redemptions to it. Usage checks
 * the request and the coupon status, finds the matching campaign, lets that campaign update its
 * own counter, then works out the coupon status again from the totals of all campaigns. Campaigns
 * must be set before Usage is called.
 */
using System;
using Plugin.App.Enums;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Plugin.App.Models.Client;

public class Coupon
{
    [JsonProperty("id")]
    public Guid Id { get; set; }
    public string Number { get; set; }
    public Guid TerminalId { get; set; }
    public Guid? TerminalGroupId { get; set; }
    public Guid? OrganizationId { get; set; }
    public string? IssuedOrderNumber { get; set; }

    public CouponStatus Status { get; set; }

    [JsonProperty("campaigns")]
    public ICollection<CouponCampaign> Campaigns { get; set; }

    [JsonProperty("create_at")]
    public DateTimeOffset CreateAt { get; set; }

    [JsonProperty("update_at")]
    public DateTimeOffset? UpdateAt { get; set; }

    public void Usage(UsageCoupon usageCoupon)
    {
        // Zero or negative counts are rejected before the status is even looked at.
        if (usageCoupon.UsageCount <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(UsageCoupon.UsageCount), usageCoupon.UsageCount,
                "ApplyUsage amount must be greater than zero.");
        }

        // New and Expired coupons cannot be used. Every other status, Redeemed included, goes on
        // to the campaign lookup, and the campaign's own limit check decides whether the usage
        // fits.
        switch (Status)
        {
            case CouponStatus.New:
                throw new InvalidOperationException($"Coupon {Number} has not been activated yet.");
            case CouponStatus.Expired:
                throw new InvalidOperationException($"Cannot usage a coupon {Number}, that is already expired");
            default:
                var campaign =
                    Campaigns.FirstOrDefault(x => x.MarketingCampaignId == usageCoupon.MarketingCampaignId);

                if (campaign is null)
                {
                    throw new InvalidOperationException($"Cannot find a campaign with id {usageCoupon.MarketingCampaignId} for coupon {Number}");
                }

                // UpdateAt is stamped before the campaign counter changes.
                UpdateAt = DateTimeOffset.UtcNow;
                campaign.ApplyUsage(usageCoupon.UsageOrderNumber, usageCoupon.UsageTerminalId, usageCoupon.UsageCount);

                // The status follows from the totals after each usage, so a coupon moves between
                // Issued, PartiallyRedeemed and Redeemed here.
                Status = CalculateStatus();
                break;
        }
    }

    /// <summary>
    /// Compares total usages against total allowed across all campaigns: none used gives Issued,
    /// fewer than allowed gives PartiallyRedeemed, otherwise Redeemed. Example: allowed 3 and 2,
    /// used 1 and 0, gives 1 of 5, so PartiallyRedeemed; used 3 and 2 gives Redeemed.
    /// </summary>
    private CouponStatus CalculateStatus()
    {
        var available = Campaigns.Sum(x => x.AvailableUsages);
        var used = Campaigns.Sum(x => x.UsageCount);

        if (used == 0)
        {
            return CouponStatus.Issued;
        }
        else if (used < available)
        {
            return CouponStatus.PartiallyRedeemed;
        }

        return CouponStatus.Redeemed;
    }
}
