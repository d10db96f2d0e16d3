/*
 * Coupon work on an order: taking scanned text, listing the campaigns that apply, using or
 * refunding a coupon, and building cheque XML for the chosen campaign ids.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Plugin.App.Models.Client;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Interfaces;

public interface IMarketingService
{
    void Start();
    bool ProcessScannerResult(string scanValue, IOrder order, IOperationService os = null);
    IReadOnlyList<MarketingCampaign> GetMarketingCampaign(IOrder order);
    bool UsageCoupon(IOrder order);
    void RefundCoupon(string couponNumber, IOrder order);
    XElement GetCouponChequeData(IOrder order, Guid[] marketingCampaignId);
}
