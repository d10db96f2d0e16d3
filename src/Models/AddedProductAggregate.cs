/*
 * Carries the order, coupon and per-campaign details into the add-position dialog, with callbacks
 * the dialog uses to report its result or an error back.
 */
using System;
using System.Collections.Generic;
using Plugin.App.Models.Client;
using Plugin.App.Models.Sync;
using Resto.Front.Api.Data.Orders;
using ReactiveUI.Fody.Helpers;

namespace Plugin.App.Models;

public class AddedProductAggregate : ReactiveUI.ReactiveObject
{
    [Reactive] public IOrder Order { get; set; }
    [Reactive] public Coupon Coupon { get; set; }
    [Reactive] public ICollection<CouponDetail> CouponDetailList { get; set; }

    public Action<AddPositionResult> Result { get; set; }
    public Action<Exception> OnError { get; set; }
}
