using System;
using Newtonsoft.Json;
using Plugin.App.Enums;

namespace Plugin.App.Models;

/// <summary>
/// Очередь запросов
/// </summary>
public class QueueItem
{
    public Guid Id { get; set; }

    public Guid CouponId { get; set; }

    /// <summary>
    ///Тип события в очереди
    /// </summary>
    public QueueType Type { get; set; }

    /// <summary>
    /// Тело запроса
    /// </summary>
    public string Payload { get; set; }

    public DateTime CreatedAt { get; set; }

    public T GetPayload<T>() => JsonConvert.DeserializeObject<T>(Payload);
}
