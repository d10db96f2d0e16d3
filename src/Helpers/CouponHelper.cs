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

            _generator = new IdGen.IdGenerator(0);
        }

        public static string Generate(string prefix = "CPN")
        {
            var rawValue = _generator.CreateId();
            return prefix + "-" + ToBase32(rawValue);
        }

        private static string ToBase32(long value)
        {
            var b32String = "";
            while (value > 0L)
            {
                b32String = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ"[(int)(value % 36L)] + b32String;
                value /= 36L;
            }
            return b32String;
        }

    }
}
