/*
 * Request body for creating a coupon: its number, the issuing terminal and order, and for each
 * campaign the action id and how many usages it allows.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Plugin.App.Models.Client;

public class CreateCouponRequest
{
    [JsonProperty("number")]
    public string Number { get; set; }

    [JsonProperty("issued_terminal_id")]
    public Guid IssuedTerminalId { get; set; }

    [JsonProperty("issued_order_number")]
    public string IssuedOrderNumber { get; set; }

    [JsonProperty("campaigns")]
    public ICollection<Campaign> Campaigns { get; set; }
}

public class Campaign
{
    [JsonProperty("action_id")]
    public Guid ActionId { get; set; }
    [JsonProperty("available_count")]
    public int AvailableCount { get; set; }
}
