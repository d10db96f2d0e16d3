/*
 * One redemption passed to Coupon.Usage: campaign, count, terminal and order number.
 */
using System;

namespace Plugin.App.Models.Client;

public class UsageCoupon
{
    public Guid MarketingCampaignId { get; set; }
    public int UsageCount { get; set; }
    public Guid UsageTerminalId { get; set; }
    public string UsageOrderNumber { get; set; }
}
