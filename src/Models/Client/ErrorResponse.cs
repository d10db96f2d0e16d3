/*
 * Error reply body: an error type and its message, bound by JSON names.
 */
using Newtonsoft.Json;
using Plugin.App.Enums;

namespace Plugin.App.Models.Client;

public class ErrorResponse
{
    [JsonProperty("errorType")]
    public ErrorType ErrorType { get; set; }

    [JsonProperty("message")]
    public string ErrorMessage { get; set; }
}
