/*
 * States a coupon can be in; the coupon server sets Issued, PartiallyRedeemed and Redeemed.
 */
namespace Plugin.App.Enums;

public enum CouponStatus
{
    Unknown,
    New,
    Issued,
    Active,
    Off,
    PartiallyRedeemed,
    Redeemed,
    NotActive,
    Expired
}
