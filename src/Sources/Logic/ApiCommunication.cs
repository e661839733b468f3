/*
 * Resolves a client origin to a page URL by asking the HTTP service whose base address is the
 * ApiUrl setting. Every failure becomes a GetUrlResult whose Result is false, and each failure is
 * logged.
 */
using jaltavex.Sources.Datas;
using jaltavex.Sources.Utils;
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace jaltavex.Sources.Logic
{
    /// <summary>
    /// Talks to the client-origin service, whose address is the setting ApiUrl.
    /// </summary>
    public class ApiCommunication
    {
        /// <summary>
        /// One static client serves every instance and call, so each request reuses the same client
        /// and its connection pool.
        /// </summary>
        private static readonly HttpClient _httpClient = new();

        /// <summary>
        /// Asks GET {ApiUrl}url?clientOrigin={clientOrigin} for {"url": "…"}.
        /// </summary>
        public async Task<GetUrlResult> GetUrl(string clientOrigin)
        {
            var apiUrl = MyUtils.ReadSettingAsString("ApiUrl");
            if (string.IsNullOrEmpty(apiUrl))
            {
                Logger.Instance.Error(this, "GetUrl: the setting ApiUrl is missing");
                return new GetUrlResult();
            }

            try
            {
                using var response = await _httpClient.GetAsync($"{apiUrl}url?clientOrigin={Uri.EscapeDataString(clientOrigin)}");
                if (!response.IsSuccessStatusCode)
                {
                    Logger.Instance.Error(this, $"GetUrl: {clientOrigin}: HTTP {(int)response.StatusCode}");
                    return new GetUrlResult();
                }

                // A body that is not valid JSON throws here and ends in the catch below.
                using var answer = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                // A url that is missing or not a JSON string falls through to the error log and to
                // the failed result.
                if (answer.RootElement.TryGetProperty("url", out var url) && url.ValueKind == JsonValueKind.String)
                    return new GetUrlResult { Result = true, Url = url.GetString()! };

                Logger.Instance.Error(this, $"GetUrl: {clientOrigin}: the answer has no url");
            }
            catch (Exception e)
            {
                Logger.Instance.Error(this, $"GetUrl: {clientOrigin}", e);
            }
            return new GetUrlResult();
        }
    }
}
