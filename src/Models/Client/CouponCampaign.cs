/*
 * Tracks how many times one marketing campaign on a coupon has been used, against the number it
 * allows, and where it was last used.
 */
using System;

namespace Plugin.App.Models.Client;

public class CouponCampaign
{
    public Guid MarketingCampaignId { get; set; }
    public int AvailableUsages { get; set; }
    public int UsageCount { get; set; }

    public string? LastUsageOrderNumber { get; set; }

    public Guid? LastUsageTerminalId { get; set; }
    public DateTimeOffset? LastUsageDate { get; set; }

    /// <summary>
    /// Adds usageCount to the counter and rejects any total below zero or above AvailableUsages.
    /// Example: 2 used of 3, plus 2, gives 4, which throws and leaves the counter at 2.
    /// </summary>
    public void ApplyUsage(string orderNumber, Guid terminalId, int usageCount)
    {
        var updatedCounter = UsageCount + usageCount;

        if (updatedCounter < 0 || updatedCounter > AvailableUsages)
        {
            throw new Exception("Coupon is no longer valid because its usage limit has been exceeded.");
        }

        UsageCount = updatedCounter;

        UpdateLastUsage(orderNumber, terminalId);

        LastUsageDate = DateTimeOffset.UtcNow;
    }

    private void UpdateLastUsage(string orderNumber, Guid terminalId)
    {
        LastUsageTerminalId = terminalId;
        LastUsageOrderNumber = orderNumber;
        LastUsageDate = DateTimeOffset.UtcNow;
    }
}
