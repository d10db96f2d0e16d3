/*
 * Selectable product position under a coupon campaign, holding its chosen quantity and whether it
 * can be or is selected.
 */
using System;
using ReactiveUI.Fody.Helpers;

namespace Plugin.App.Models
{
    public class PositionEntity : ReactiveUI.ReactiveObject
    {
        [Reactive] public Guid Id { get; set; }
        [Reactive] public string Sku { get; set; }
        [Reactive] public string Name { get; set; }
        [Reactive] public int SelectedCount { get; set; }
        [Reactive] public bool IsSelected { get; set; }
        [Reactive] public bool CanSelect { get; set; }
        
        /// <summary>
        /// Back reference to the owning CouponDetail; it is not [Reactive], so it raises no
        /// notifications.
        /// </summary>
        public CouponDetail ParentCoupon { get; set; } 
    }
}
