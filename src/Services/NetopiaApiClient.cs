/*
 * Wraps the NETOPIA HTTP API for health, payment start, status, credit, capture and void calls,
 * all funnelled through SendAsync. Each public call passes the settings per call; SendAsync
 * resolves the base URL, serializes the body, adds the Authorization header when needed, and
 * applies a limited retry policy. Error responses are turned into NetopiaException by MapError,
 * which uses ReadError to pull a title and detail from problem-details style JSON. Successful
 * bodies are deserialized leniently through DeserializeOptional. Debug logging is gated by a flag
 * read once in the constructor.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using MelveVo.Plugin.Payments.NETOPIAPayments.Domain.Api;
using MelveVo.Plugin.Payments.NETOPIAPayments.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core.Http;

namespace MelveVo.Plugin.Payments.NETOPIAPayments.Services
{
    public class NetopiaApiClient : INetopiaApiClient
    {
        private readonly IHttpClientFactory _httpClientFactory;
        /// <summary>
        /// Captured once at construction, so toggling showDebugInfo in settings later does not
        /// affect an existing instance, even though URLs and the API key are read from the settings
        /// passed to each call.
        /// </summary>
        private readonly bool _showDebugInfo;
        private readonly ZENDATRALogger? _logger;

        // Input: NtpStartRequest/NtpStatusRequest/NtpOperationRequest; output: string JSON.
        private static readonly JsonSerializerSettings _jsonRequestSettings = new()
        {
            NullValueHandling = NullValueHandling.Ignore,
            DateParseHandling = DateParseHandling.None,
            FloatParseHandling = FloatParseHandling.Decimal
        };

        // Raspunsurile Netopia pot include campuri suplimentare sau tipuri neasteptate.
        // Input: JSON response; output: DTO-ul tinta.
        // De ce: parsing-ul tolerant evita exceptiile pentru campuri noi/mici diferente.
        private static readonly JsonSerializerSettings _jsonResponseSettings = new()
        {
            NullValueHandling = NullValueHandling.Ignore,
            DateParseHandling = DateParseHandling.None,
            FloatParseHandling = FloatParseHandling.Decimal,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            Error = (_, args) => { args.ErrorContext.Handled = true; }
        };

        public NetopiaApiClient(IHttpClientFactory httpClientFactory, NetopiaPaymentSettings netopiaPaymentSettings,
            ZENDATRALogger zendatraLogger)
        {
            _httpClientFactory = httpClientFactory;
            _showDebugInfo = netopiaPaymentSettings.showDebugInfo;
            _logger = zendatraLogger;
        }

        /// <summary>
        /// Logging happens only when debug info is enabled and a logger was supplied; otherwise the
        /// message is silently dropped.
        /// </summary>
        private async Task LogDebugAsync(string message)
        {
            if (!_showDebugInfo || _logger == null)
                return;
            
            await _logger.LogMessageAsync(message);
        }

        public static string NormalizeBaseUrl(string? value, string defaultValue)
        {
            // Input: URL base optional din settings; output: URL normalizat sau default daca e invalid.
            // De ce: configurarea e user-input; pastram apelurile resiliente fara URL-uri gresite.
            var candidate = (value ?? "").Trim().TrimEnd('/');
            if (candidate.Length == 0)
            {
                return defaultValue;
            }

            // Plain http, relative values or unparsable strings all fall back to the default
            // instead of throwing.
            if (!candidate.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                || !Uri.TryCreate(candidate, UriKind.Absolute, out _))
            {
                return defaultValue;
            }

            return candidate;
        }

        // Input: settings; output: void sau exceptie 401 daca lipseste API key.
        // De ce: apelurile autentificate necesita Authorization, pentru ca nu trebuie facute cereri fara cheie.
        private static void EnsureApiKey(NetopiaPaymentSettings settings)
        {
            // Runs before any network work, so a missing or whitespace-only key fails fast with a
            // 401-coded exception.
            if (settings == null || string.IsNullOrWhiteSpace(settings.ApiKey))
            {
                throw new NetopiaException((int)HttpStatusCode.Unauthorized, "Netopia.Error.ApiKeyNotConfigured");
            }
        }

        private async Task<string> SendAsync(
            HttpMethod method,
            string path,
            object? body,
            NetopiaPaymentSettings settings,
            bool authenticated,
            bool retryIdempotent,
            int timeoutSeconds,
            bool allowRetryOn429 = true)
        {
            // Input: method/path/body/settings; output: body string sau exceptie.
            // De ce: toate apelurile au nevoie de URL normalizat, JSON, auth si logging cu cheia mascata.
            if (authenticated)
            {
                // Only authenticated calls need the key; HealthAsync skips this check and can run
                // without one.
                EnsureApiKey(settings);
            }

            string baseUrl = GetBaseUrl(settings);
            string url = $"{baseUrl}/{path}";
            string? jsonBody = body != null ? JsonConvert.SerializeObject(body, _jsonRequestSettings) : null;

            // The flag is checked here as well as inside LogDebugAsync so the message, including
            // the Mask call on the key, is only built when it will actually be logged.
            if (_showDebugInfo)
            {
                await LogDebugAsync($"[NetopiaApiClient] {method} {url}{(authenticated ? $" | Authorization: {NetopiaTextHelper.Mask(settings.ApiKey)}" : "")}{(jsonBody != null ? $"{Environment.NewLine}{jsonBody}" : "")}");
            }

            int statusCode;
            string? reasonPhrase;
            TimeSpan? retryAfter;
            string responseBody;
            try
            {
                var client = _httpClientFactory.CreateClient(NopHttpDefaults.DefaultHttpClient);
                using var request = new HttpRequestMessage(method, url);
                if (authenticated)
                {
                    // The key is sent trimmed as the raw header value, with no scheme prefix;
                    // TryAddWithoutValidation keeps the header parser from rejecting that format.
                    request.Headers.TryAddWithoutValidation("Authorization", settings.ApiKey.Trim());
                }
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                request.Headers.TryAddWithoutValidation("User-Agent", NetopiaDefaults.UserAgent);
                if (jsonBody != null)
                {
                    request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                }

                // A new token source is created per attempt, so each retry gets the full timeout
                // again instead of sharing what remains of the first.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
                using var response = await client.SendAsync(request, cts.Token);
                statusCode = (int)response.StatusCode;
                reasonPhrase = response.ReasonPhrase;
                // Only the delta form of Retry-After is read; a date-form header leaves this null
                // and the 2-second default applies.
                retryAfter = response.Headers.RetryAfter?.Delta;
                // The body is read for error statuses too, because MapError uses it to build the
                // exception message.
                responseBody = response.Content != null
                    ? await response.Content.ReadAsStringAsync()
                    : string.Empty;
            }
            catch (Exception ex)
            {
                if (_showDebugInfo)
                {
                    await LogDebugAsync($"[NetopiaApiClient] {method} {url} timeout/cancel: {ex.Message}");
                }

                if (retryIdempotent)
                {
                    await Task.Delay(1000);
                    // The recursive call passes retryIdempotent false, so a transport failure is
                    // retried at most once, after a one-second pause.
                    return await SendAsync(method, path, body, settings, authenticated, retryIdempotent: false, timeoutSeconds, allowRetryOn429);
                }

                throw new NetopiaException($"Netopia.Error.RequestTimeout {ex.Message}", ex);
            }

            if (_showDebugInfo)
            {
                await LogDebugAsync($"[NetopiaApiClient] {method} {url} -> {statusCode}{Environment.NewLine}{responseBody}");
            }

            // Worked example: Retry-After of 30 seconds is capped to a 10-second wait, then one
            // more attempt runs with allowRetryOn429 false. retryIdempotent is kept, so on a
            // status call a 429 followed by a 503 still gets one 5xx retry, for at most three
            // attempts in total.
            if (statusCode == (int)HttpStatusCode.TooManyRequests && allowRetryOn429)
            {
                // 429 -> respecta Retry-After (default 2s, max 10s), o singura retry.
                TimeSpan wait = retryAfter ?? TimeSpan.FromSeconds(2);
                if (wait > TimeSpan.FromSeconds(10))
                {
                    wait = TimeSpan.FromSeconds(10);
                }

                await Task.Delay(wait);
                return await SendAsync(method, path, body, settings, authenticated, retryIdempotent, timeoutSeconds, allowRetryOn429: false);
            }

            // Server errors other than 501 are retried once, and only for calls marked idempotent;
            // 501 is excluded and falls through to MapError.
            if (statusCode >= 500 && statusCode != (int)HttpStatusCode.NotImplemented && retryIdempotent)
            {
                await Task.Delay(1000);
                return await SendAsync(method, path, body, settings, authenticated, retryIdempotent: false, timeoutSeconds, allowRetryOn429);
            }

            if (statusCode >= 400)
            {
                throw MapError(statusCode, reasonPhrase, responseBody);
            }

            return responseBody;
        }

        /// <summary>
        /// Whitespace-only content returns null, and each caller decides whether null means an
        /// error or an empty result.
        /// </summary>
        private static T? DeserializeOptional<T>(string content) where T : class
        {
            // Input: JSON string; output: obiect deserializat sau null.
            // De ce: unele apeluri opereaza doar pe status HTTP si nu returneaza obiect.
            if (string.IsNullOrWhiteSpace(content))
            {
                return null;
            }

            try
            {
                return JsonConvert.DeserializeObject<T>(content, _jsonResponseSettings);
            }
            catch (Exception ex)
            {
                // Any exception that still escapes is wrapped with status 200, because the HTTP
                // call itself succeeded and only parsing failed; the raw body is kept for
                // diagnosis.
                throw new NetopiaException((int)HttpStatusCode.OK, $"Netopia.Error.ResponseParseFailed {ex.Message}", responseBody: content);
            }
        }

        private static string? GetJsonText(JToken? token)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }

            // Non-string tokens such as numbers or objects are rendered as compact JSON text, and
            // blank results are treated as absent.
            string? value = token.Type == JTokenType.String ? token.Value<string>() : token.ToString(Formatting.None);
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        public static (string? Title, string? Details) ReadError(JObject? obj)
        {
            // JSON Problem Details + clientError/details fallback.
            if (obj == null)
            {
                return (null, null);
            }

            // When a clientError object is present, title, detail and the details array are read
            // from it; top-level detail and details are only used as fallbacks for the detail
            // text.
            JObject root = obj["clientError"] as JObject ?? obj;

            string? title = GetJsonText(root["title"]);
            string? detail = GetJsonText(root["detail"]) ?? GetJsonText(obj["detail"]) ?? GetJsonText(obj["details"]);

            List<string> detailItems = new();
            // Worked example:
            // {"clientError":{"title":"Validation","details":[{"jsonPath":"$.amount","detail":"must
            // be positive"}]}} gives title "Validation" and detail "$.amount: must be positive".
            if (root["details"] is JArray detailsArray)
            {
                foreach (JToken item in detailsArray)
                {
                    if (item is JObject jo)
                    {
                        string? jsonPath = GetJsonText(jo["jsonPath"]);
                        string? itemDetail = GetJsonText(jo["detail"]) ?? GetJsonText(jo["title"]);
                        if (!string.IsNullOrWhiteSpace(itemDetail))
                        {
                            detailItems.Add(string.IsNullOrWhiteSpace(jsonPath) ? itemDetail : $"{jsonPath}: {itemDetail}");
                        }
                    }
                    else
                    {
                        string? itemText = GetJsonText(item);
                        if (itemText != null && !string.IsNullOrWhiteSpace(itemText))
                        {
                            detailItems.Add(itemText);
                        }
                    }
                }
            }

            // Without an existing detail the items are joined with "; "; with one, the distinct
            // items are appended after a colon and a final period is added.
            if (detailItems.Any())
            {
                detail = string.IsNullOrWhiteSpace(detail)
                    ? string.Join("; ", detailItems)
                    : $"{detail}: {string.Join("; ", detailItems.Distinct())}.";
            }

            return (title, detail);
        }

        private static NetopiaException MapError(int statusCode, string? reasonPhrase, string responseBody)
        {
            string? title = null;
            string? details = null;

            try
            {
                if (!string.IsNullOrWhiteSpace(responseBody))
                {
                    // Parsing failures are caught below and the raw body is used instead, so a
                    // non-JSON error page still produces a readable message.
                    JToken? token = JsonConvert.DeserializeObject<JToken>(responseBody, _jsonResponseSettings);
                    if (token is JObject jo)
                    {
                        (title, details) = ReadError(jo);
                    }
                }
            }
            catch
            {
                title = null;
                details = null;
            }

            if (string.IsNullOrWhiteSpace(details))
            {
                // Fallback order is the trimmed body, then the reason phrase, then the
                // HttpStatusCode name, which is the bare number for codes that enum does not
                // define; only this fallback is cut to 500 characters.
                string fallback = !string.IsNullOrWhiteSpace(responseBody) ? responseBody.Trim() : !string.IsNullOrWhiteSpace(reasonPhrase) ? reasonPhrase : ((HttpStatusCode)statusCode).ToString();
                details = fallback;
                if (details.Length > 500)
                {
                    details = details.Substring(0, 500);
                }
            }

            // The title is prefixed unless the details already contain it, so a 400 with title
            // "Bad Request" and detail "x" yields the message "400 Bad Request: x".
            if (!string.IsNullOrWhiteSpace(title) && !details.Contains(title, StringComparison.Ordinal))
            {
                details = $"{title}: {details}";
            }

            // Fallback-ul din body e taiat la 500 chars, ca mesajul sa ramana clar.
            return new NetopiaException(statusCode, $"{statusCode} {details}", title, responseBody);
        }

        private static string RequireNtpId(string ntpId)
        {
            if (string.IsNullOrWhiteSpace(ntpId))
            {
                throw new NetopiaException((int)HttpStatusCode.BadRequest, "Netopia.Error.NtpIdRequired");
            }

            // Rejects blank IDs with a 400-coded exception before any request is sent, and removes
            // surrounding whitespace from the ID that goes into the body.
            return ntpId.Trim();
        }

        public virtual string GetBaseUrl(NetopiaPaymentSettings settings)
        {
            // Input: settings cu URL-uri optionale; output: URL-ul efectiv pentru sandbox/live.
            if (settings == null)
            {
                // Null settings resolve to the sandbox default; authenticated calls never reach
                // this point with null settings because EnsureApiKey throws first.
                return NetopiaDefaults.ApiBaseUrlSandboxDefault;
            }

            // UseSandbox chooses which configured URL and which default are fed to
            // NormalizeBaseUrl.
            return settings.UseSandbox
                ? NormalizeBaseUrl(settings.ApiBaseUrlSandbox, NetopiaDefaults.ApiBaseUrlSandboxDefault)
                : NormalizeBaseUrl(settings.ApiBaseUrlLive, NetopiaDefaults.ApiBaseUrlLiveDefault);
        }

        public virtual async Task<string> HealthAsync(NetopiaPaymentSettings settings)
        {
            // GET health fara autentificare. Input: settings sandbox/live; output: raspunsul text sau exceptie.
            string body = await SendAsync(HttpMethod.Get, NetopiaDefaults.HealthPath, null,
                settings, authenticated: false, retryIdempotent: false, NetopiaDefaults.StatusTimeoutSeconds);
            // The body is returned trimmed as plain text, without JSON parsing.
            return (body ?? "").Trim();
        }

        public virtual async Task<NtpStartResponse> StartAsync(NetopiaPaymentSettings settings, NtpStartRequest request)
        {
            // POST start -> NtpStartResponse; raspuns gol -> exceptie.
            ArgumentNullException.ThrowIfNull(request);

            // Start is sent with retryIdempotent false, so a timeout or 5xx is not resent; only a
            // 429 can trigger a second attempt.
            string content = await SendAsync(HttpMethod.Post, NetopiaDefaults.StartPath, request, settings,
                authenticated: true, retryIdempotent: false, NetopiaDefaults.RequestTimeoutSeconds);
            // An empty or null-deserializing body is an error here, since the caller needs the
            // start response.
            return DeserializeOptional<NtpStartResponse>(content) ?? throw new NetopiaException((int)HttpStatusCode.OK, "Netopia.Error.EmptyStartResponse", responseBody: content);
        }

        public virtual async Task<NtpStatusResponse> GetStatusAsync(NetopiaPaymentSettings settings, NtpStatusRequest request)
        {
            // POST status -> NtpStatusResponse; cu retry pentru erori temporare.
            ArgumentNullException.ThrowIfNull(request);

            // Status requests are marked idempotent, so they get one retry on transport failures
            // and on 5xx other than 501, and they use the status timeout.
            string content = await SendAsync(HttpMethod.Post, NetopiaDefaults.StatusPath, request, settings,
                authenticated: true, retryIdempotent: true, NetopiaDefaults.StatusTimeoutSeconds);
            return DeserializeOptional<NtpStatusResponse>(content) ?? throw new NetopiaException((int)HttpStatusCode.OK, "Netopia.Error.EmptyStatusResponse", responseBody: content);
        }

        public virtual async Task<NtpOperationResponse> CreditAsync(NetopiaPaymentSettings settings, string ntpId, decimal amount)
        {
            // POST credit. Input: ntpID + suma; output: raspunsul operatiei.
            var body = new NtpOperationRequest
            {
                NtpId = RequireNtpId(ntpId),
                Amount = NetopiaAmount.Round(amount)
            };

            string? content = await SendAsync(HttpMethod.Post, NetopiaDefaults.CreditPath, body, settings,
                authenticated: true, retryIdempotent: false, NetopiaDefaults.RequestTimeoutSeconds);
            // For credit, an empty response body yields an empty NtpOperationResponse rather than
            // an exception, so success is judged by the HTTP status alone.
            return DeserializeOptional<NtpOperationResponse>(content) ?? new NtpOperationResponse();
        }

        public virtual async Task<NtpOperationResponse> CaptureAsync(NetopiaPaymentSettings settings, string ntpId, decimal amount)
        {
            // Same request shape and no-retry policy as credit, only posted to the capture path;
            // an empty body also returns an empty response object.
            var body = new NtpOperationRequest
            {
                NtpId = RequireNtpId(ntpId),
                Amount = NetopiaAmount.Round(amount)
            };

            string? content = await SendAsync(HttpMethod.Post, NetopiaDefaults.CapturePath, body, settings,
                authenticated: true, retryIdempotent: false, NetopiaDefaults.RequestTimeoutSeconds);
            return DeserializeOptional<NtpOperationResponse>(content) ?? new NtpOperationResponse();
        }

        public virtual async Task<NtpOperationResponse> VoidAsync(NetopiaPaymentSettings settings, string ntpId)
        {
            // Void sends only the trimmed ntpID, with no amount set; an empty response body again
            // returns an empty NtpOperationResponse.
            var body = new NtpOperationRequest
            {
                NtpId = RequireNtpId(ntpId)
            };

            string? content = await SendAsync(HttpMethod.Post, NetopiaDefaults.VoidPath, body, settings,
                authenticated: true, retryIdempotent: false, NetopiaDefaults.RequestTimeoutSeconds);
            return DeserializeOptional<NtpOperationResponse>(content) ?? new NtpOperationResponse();
        }
    }
}
