/*
 * Campaign search filter that adds an optional name, sent as "name", to the shared Filters fields.
 */
using JetBrains.Annotations;
using Newtonsoft.Json;

#nullable disable
namespace Plugin.App.Models.Client;

public record MarketingCampingFilters : Filters
{
    /// <summary>
    /// Имя маркетинговой кампании
    /// </summary>
    [JsonProperty("name")]
    [CanBeNull]
    public string Name { get; set; }
}
