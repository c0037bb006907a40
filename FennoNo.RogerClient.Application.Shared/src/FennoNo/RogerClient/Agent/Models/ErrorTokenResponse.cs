/*
 * Error body of a token request, read with System.Text.Json; each snake_case JSON name is bound to
 * a property by its attribute.
 */
using System.Text.Json.Serialization;

namespace FennoNo.RogerClient.Agent.Models
{
    public class ErrorTokenResponse
    {
        [JsonPropertyName("code")]
        public int Code { get; set; }
        [JsonPropertyName("message")]
        public string Message { get; set; }
        [JsonPropertyName("details")]
        public string Details { get; set; }
        [JsonPropertyName("validation_errors")]
        public string ValidationErrors { get; set; }
    }
}
