using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PriviRo.AiRender.Providers
{
    public static class ProviderResponseParser
    {
        /// <summary>
        /// Returns the service's own error text (error.message, else a top-level message) when the
        /// body is a JSON object carrying one; otherwise the fallback.
        /// </summary>
        public static string ExtractMessage(string responseBody, string fallback)
        {
            try
            {
                JObject payload = JObject.Parse(responseBody ?? string.Empty);
                string? message = payload["error"]?["message"]?.Value<string>() ?? payload["message"]?.Value<string>();
                return string.IsNullOrWhiteSpace(message) ? fallback : message!.Trim();
            }
            catch (JsonException)
            {
                return fallback;
            }
        }
    }
}
