/*
 * Authentication request body naming the sale point, terminal group and terminal by id, with
 * snake_case JSON names.
 */
using System;
using Newtonsoft.Json;

namespace Plugin.App.Models.Client;

public class AuthRequest
{
    [JsonProperty("sale_point_id")] public Guid SalePointId { get; set; }
    [JsonProperty("terminal_group_id")] public Guid TerminalGroupId { get; set; }
    [JsonProperty("terminal_id")] public Guid TerminalId { get; set; }
}
