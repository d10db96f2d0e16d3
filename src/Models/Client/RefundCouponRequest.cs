using Newtonsoft.Json;
using System;

namespace Plugin.App.Models.Client;

/// <summary>
/// JSON body for returning coupon usages, naming the campaign, the terminal, the order number and a
/// count. Its keys are the same as in UpdateCouponRequest.
/// </summary>
public class RefundCouponRequest
{
    [JsonProperty("marketing_campaign_id")]
    public Guid MarketingCampaignId { get; set; }

    [JsonProperty("usage_terminal_id")]
    public Guid UsageTerminalId { get; set; }

    [JsonProperty("usage_order_number")]
    public string UsageOrderNumber { get; set; }

    [JsonProperty("usage_count")]
    public int UsageCount { get; set; }
}
