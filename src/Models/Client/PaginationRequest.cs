using JetBrains.Annotations;
using Newtonsoft.Json;

#nullable disable
namespace Plugin.App.Models.Client;

/// <summary>
/// Request body for paged queries, holding the page number, page size and an optional filter of any
/// type.
/// </summary>
public class PaginationRequest<T>
{
    [JsonProperty("page")]
    public int Page { get; set; }

    [JsonProperty("per_page")]
    public int PerPage { get; set; }

    [JsonProperty("filter")]
    [CanBeNull]
    public T Filter { get; set; }
}
