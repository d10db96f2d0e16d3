/*
 * Authentication reply: the token and its lifetime, read from life_time_token.
 */
using Newtonsoft.Json;

namespace Plugin.App.Models.Client
{
    public class AuthResponse
    {
        [JsonProperty("token")] public string Token { get; set; }
        [JsonProperty("life_time_token")] public int ExpiresIn { get; set; }
    }
}
