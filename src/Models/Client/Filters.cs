using Newtonsoft.Json;

namespace Plugin.App.Models.Client;

public record Filters
{
    /// <summary>
    /// Статус активации
    /// </summary>
    [JsonProperty("isActive")]
    public bool? IsActive { get; set; }

    /// <summary>
    /// Показать удаленные
    /// </summary>
    [JsonProperty("show_deleted")]
    public bool? ShowDeleted { get; set; } = false;
}
