/*
 * Order data carrying a coupon string and an item quantity.
 */
using Newtonsoft.Json;

namespace Plugin.App.Models;

public class RefillOrderData
{
    [JsonProperty("coupon")]
    public string Coupon { get; set; }

    [JsonProperty("items_qty")]
    public int ItemsQty { get; set; }
}
