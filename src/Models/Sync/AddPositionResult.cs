using System;
using System.Collections.Generic;

namespace Plugin.App.Models.Sync;

/// <summary>
/// Результат добавления позиций к заказу
/// </summary>
public class AddPositionResult
{
    /// <summary>
    /// Название купона на последнем чеке
    /// </summary>
    public List<string> ProductName { get; set; }
    /// <summary>
    /// Добавленные позиции
    /// </summary>
    public List<Position> Entities { get; set; }
    /// <summary>
    /// Номер купона
    /// </summary>
    public string CouponNumber { get; set; }

    /// <summary>
    /// Id купона
    /// </summary>
    public Guid CouponId { get; set; }

    /// <summary>
    /// Амаунт применения к текущему чеку
    /// </summary>
    public int UsageAmount { get; set; }
}

public class Position
{
    public Guid MarketingCampaignId { get; set; }
    public string Sku { get; set; }
    public string Name { get; set; }
    public int SelectedCount { get; set; }
}
