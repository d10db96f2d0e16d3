/*
 * View state for one campaign on a coupon: its allowance, the usages already spent and the
 * positions a cashier can pick, with totals derived from these.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using ReactiveUI.Fody.Helpers;

namespace Plugin.App.Models
{
    public class CouponDetail : ReactiveUI.ReactiveObject
    {
        [Reactive] public Guid MarketingCampaignId { get; set; }
        [Reactive] public string MarketingCampaignName { get; set; }
        [Reactive] public string Description { get; set; }

        [Reactive] public int AvailableCount { get; set; }
        
        [Reactive] public int UsingCount { get; set; }
        [Reactive] public ObservableCollection<PositionEntity> PositionList { get; set; }

        /// <summary>
        /// These totals are computed on each read and are not [Reactive], so they raise no change
        /// notifications. Example: 5 available, 2 used and 3 selected give RemainingCount 3 and
        /// CanAdd false.
        /// </summary>
        public int RemainingCount => AvailableCount - UsingCount;
        public int SelectedCount => PositionList.Sum(x => x.SelectedCount);
        public bool CanAdd => SelectedCount < RemainingCount;

        /// <summary>
        /// Sets the same CanSelect flag on every position; the flags are refreshed only when this
        /// is called again.
        /// </summary>
        public void UpdateCanSelect()
        {
            foreach (var position in PositionList)
            {
                position.CanSelect = SelectedCount < RemainingCount;
            }
        }

        public CouponDetail()
        {
            PositionList = new ObservableCollection<PositionEntity>();
        }
    }
}
