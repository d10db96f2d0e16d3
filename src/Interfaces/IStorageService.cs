/*
 * LiteDB collections for coupons, campaigns and queued requests, plus Enqueue, which records a
 * request of any type for a coupon under its QueueType.
 */
using System;
using LiteDB;
using Plugin.App.Enums;
using Plugin.App.Models;
using Plugin.App.Models.Client;

namespace Plugin.App.Interfaces;

public interface IStorageService
{
    ILiteCollection<Coupon> Coupons { get; }
    ILiteCollection<MarketingCampaign> Campaigns { get; }
    ILiteCollection<QueueItem> Queue { get; }
    QueueItem Enqueue<T>(T request, Guid couponId, QueueType type);
}
