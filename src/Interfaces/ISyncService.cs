/*
 * Local coupon state: read-only observable collections of campaigns and coupons in use, lookup by
 * number, and coupon creation, update and refund tied to an order. CreateCoupon takes campaign ids
 * and returns a string.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Plugin.App.Models.Client;
using Plugin.App.Models.Sync;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Interfaces;

public interface ISyncService
{
    ReadOnlyObservableCollection<MarketingCampaign> MarketingCampaigns { get; }
    ReadOnlyObservableCollection<Coupon> UsingCoupons { get; }
    void Start();
    Coupon GetCoupon(string couponNumber);
    string CreateCoupon(IOrder order, Guid[] marketingCampaignId);
    void UpdateCoupon(Guid couponId, string orderNumber, IReadOnlyList<Position> positions);
    void RefundCoupon(Coupon coupon, IOrder order);
}
