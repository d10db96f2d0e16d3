using Newtonsoft.Json;
using System.Collections.Generic;

#nullable disable
namespace Plugin.App.Models.Client;

/// <summary>
/// One page of results as read from JSON, with the page number, page size and the items under
/// "result".
/// </summary>
public class PaginationResponse<T>
{
    [JsonProperty("page")]
    public int Page { get; set; }

    [JsonProperty("per_page")]
    public int PerPage { get; set; }

    [JsonProperty("result")]
    public ICollection<T> Items { get; set; }
}
