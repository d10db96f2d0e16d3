using Newtonsoft.Json;
using System;
using System.Collections.Generic;

#nullable disable
namespace Plugin.App.Models.Client;

public class MarketingCampaign
{
    /// <summary>
    /// Id маркетинговой кампании.
    /// </summary>
    [JsonProperty("id")]
    public Guid Id { get; set; }

    /// <summary>
    /// Имя маркетинговой кампании.
    /// </summary>
    [JsonProperty("name")]
    public string Name { get; set; }

    /// <summary>
    /// Описание маркетинговой кампании.
    /// </summary>
    [JsonProperty("description")]
    public string Description { get; set; }

    /// <summary>
    /// Id организации в iiko
    /// </summary>
    [JsonProperty("organization_id")]
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// Список ресторанов, где можно применить купон.
    /// </summary>
    [JsonProperty("sale_points")]
    public ICollection<Guid> SalePoints { get; set; }

    /// <summary>
    /// Список ID-шников групп касс
    /// </summary>
    [JsonProperty("terminal_groups")]
    public ICollection<Guid> TerminalGroups { get; set; }

    /// <summary>
    /// Показатель активна сейчас маркетинговая кампания или нет
    /// </summary>
    [JsonProperty("is_active")]
    public bool IsActive { get; set; }

    /// <summary>
    /// Количество раз, которые можно применять купоны из этой кампании
    /// </summary>
    [JsonProperty("available_usage_amount")]
    public int AvailableUsageAmount { get; set; }

    /// <summary>
    /// Определяет условие, при котором купон из этой кампании будет задействован в заказе
    /// </summary>
    [JsonProperty("trigger_position")]
    public Dictionary<string, int> TriggerPosition { get; set; }

    /// <summary>
    /// Определяет, какие позиции меню можно купить по кампании
    /// </summary>
    [JsonProperty("redeem_position")]
    public ICollection<string> RedeemPosition { get; set; }

    /// <summary>
    /// Дата создания маркетинговой кампании.
    /// </summary>
    [JsonProperty("create_at")]
    public DateTimeOffset CreateAt { get; set; }

    /// <summary>
    /// Дата последнего обновления маркетинговой кампании.
    /// </summary>
    [JsonProperty("update_at")]
    public DateTimeOffset? UpdateAt { get; set; }
}
