using Newtonsoft.Json;
using Plugin.App.Enums;

#nullable disable
namespace Plugin.App.Models.Client;

public record CouponFilters : Filters
{
    /// <summary>
    /// Внешний номер купона
    /// </summary>
    [JsonProperty("number")]
    public string Number { get; set; }

    /// <summary>
    /// Номер заказа
    /// </summary>
    [JsonProperty("order_number")]
    public string OrderNumber { get; set; }

    /// <summary>
    /// Название маркетинговой кампании у купона
    /// </summary>
    [JsonProperty("marketing_campaign_name")]
    public string MarketingCampaignName { get; set; }

    /// <summary>
    /// Статус купонов для фильтрации
    /// </summary>
    [JsonProperty("status")]
    public CouponStatus[] Status { get; set; }
}
