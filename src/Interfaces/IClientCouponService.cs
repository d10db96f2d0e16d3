/*
 * Asynchronous client of the coupon service. It issues a coupon, then uses or refunds it by id
 * with a list of per-campaign requests. It also looks a coupon up by number and lists coupons and
 * marketing campaigns. Every call takes an optional cancellation token.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Plugin.App.Models.Client;

namespace Plugin.App.Interfaces;

public interface IClientCouponService
{
    Task<Coupon> SendCoupon(CreateCouponRequest coupon, CancellationToken token = default);
    Task<Coupon> UseCoupon(Guid couponId, IReadOnlyList<UpdateCouponRequest> coupon, CancellationToken token = default);
    Task<Coupon> RefundCoupon(Guid couponId, IReadOnlyList<RefundCouponRequest> coupon, CancellationToken token = default);
    Task<Coupon> GetCoupon(string couponNumber, CancellationToken token = default);
    Task<ICollection<Coupon>> GetCoupons(CancellationToken token = default);
    Task<ICollection<MarketingCampaign>> GetMarketingCampaigns(CancellationToken token = default);
}
