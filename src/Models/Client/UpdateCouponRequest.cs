using Newtonsoft.Json;
using System;

namespace Plugin.App.Models.Client;

public class UpdateCouponRequest
{
    /// <summary>
    /// ID маркетинговой кампании, купоны из которой будут введены.
    /// </summary>
    [JsonProperty("marketing_campaign_id")]
    public Guid MarketingCampaignId { get; set; }

    /// <summary>
    /// ID кассы, с которой пробивается чек с купонами.
    /// </summary>
    [JsonProperty("usage_terminal_id")]
    public Guid UsageTerminalId { get; set; }

    /// <summary>
    /// Номер заказа в iiko, по которому был собран чек и пробит с купонами.
    /// </summary>
    [JsonProperty("usage_order_number")]
    public string UsageOrderNumber { get; set; }

    /// <summary>
    /// Количество раз, которое находится в заказе
    /// </summary>
    [JsonProperty("usage_count")]
    public int UsageCount { get; set; }
}
