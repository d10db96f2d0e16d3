/*
 * Holds the external-data key names and creates coupon numbers. A number is a prefix, a hyphen and
 * a 64-bit IdGen id written in base 36 with digits and uppercase letters.
 */
using Plugin.App.Enums;
using System;

namespace Plugin.App.Helpers
{
    public static class CouponHelper
    {
        public const string MarketingCampaignExtDataKey = "MarketingCampaignExtData";
        public const string CouponExtDataKey = "CouponExtData";
        public const string CouponOlapDataKey = "refill_data";

        private static readonly IdGen.IdGenerator _generator;

        static CouponHelper()
        {
            var options = new IdGen.IdGeneratorOptions(
                new IdGen.IdStructure(41, 10, 12),
                new IdGen.DefaultTimeSource(DateTimeOffset.UtcNow, TimeSpan.FromMilliseconds(1d)),
                IdGen.SequenceOverflowStrategy.Throw);

            // Every coupon number comes from this single static generator with id 0, shared by all
            // callers.
            _generator = new IdGen.IdGenerator(0);
        }

        public static string Generate(string prefix = "CPN")
        {
            // With the default prefix, the result has the form "CPN-" followed by the base-36 id.
            return prefix + "-" + ToBase36(_generator.CreateId());
        }

        private static string ToBase36(long value)
        {
            var base36String = "";
            while (value > 0L)
            {
                // Takes the remainder as the next digit and prepends it. For example, 71 gives 71
                // % 36 = 35 ('Z'), then 1 ('1'), so the result is "1Z". A value of 0 or less
                // yields an empty string.
                base36String = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ"[(int)(value % 36L)] + base36String;
                value /= 36L;
            }
            return base36String;
        }

    }
}
