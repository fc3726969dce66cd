/*
 * Wraps HttpClient so every API call sends and reads JSON, adds the session's language, retries on
 * 503, and turns failures into exceptions, logged errors or error popups. Each public verb method
 * calls CallMethod, which sends the request and passes the response to ExtractResult. CallMethod's
 * catch blocks then sort any exception into a retry, a rethrow, or ExceptionHandler, which logs
 * and returns default(T). All instances share one static HttpClientHandler, which is created on
 * first access and set back to null on Dispose so the next client builds a fresh one. Each
 * constructor call also replaces the process-wide Json.NET default settings.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using log4net;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Library.Extensions;
using FennoNo.SmartJobManager.Library.Notification;
using FennoNo.SmartJobManager.Library.Session;
using FennoNo.SmartJobManager.Library.UdpCaller;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace FennoNo.SmartJobManager.Library.ApiCaller
{
    public class FennoNoApiClient : HttpClient
    {
        /// <summary>
        /// Number of extra attempts after a 503: with 5, a request that keeps getting 503 is sent
        /// up to six times before the error is handled like any other.
        /// </summary>
        private const int ServiceUnavailableRetries = 5;
        private static HttpClientHandler _httpClientHandler;
        protected static HttpClientHandler HttpClientHandler
        {
            get
            {
                // Built on first access and then shared by every client constructed afterwards,
                // until Dispose sets it back to null.
                if (_httpClientHandler == null)
                {
                    _httpClientHandler = new HttpClientHandler();
                    if (UniversalSettings.IsUnsecureCommunicationAllowed())
                    {
                        _httpClientHandler.ServerCertificateCustomValidationCallback = (message, certificate, chain, sslPolicyErrors) =>
                        {
                            return true;
                        };
                    }
                }

                return _httpClientHandler;
            }
            set => _httpClientHandler = value;
        }
        /// <summary>
        /// Passing false as disposeHandler means disposing a client never disposes the shared
        /// handler, so other clients built on it keep working.
        /// </summary>
        public FennoNoApiClient(string baseUrl) : base(HttpClientHandler, false)
        {
            BaseAddress = new Uri(baseUrl);
            // A request running longer than 15 seconds is cancelled and surfaces as
            // TaskCanceledException, which CallMethod logs and rethrows without a popup.
            this.Timeout = TimeSpan.FromSeconds(15);

            ServicePointManager.CheckCertificateRevocationList = false;
            DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            DefaultRequestHeaders.Add("User-Agent", "LPMS");

            var defaultSettings = new JsonSerializerSettings
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver(),
                NullValueHandling = NullValueHandling.Ignore
            };
            defaultSettings.Converters.Add(new FieldConverter());
            // JsonConvert.DefaultSettings is process-wide, so constructing any client replaces the
            // settings for every JsonConvert call in the program, including the deserialization in
            // ExtractResult.
            JsonConvert.DefaultSettings = () => defaultSettings;
        }

        #region Private methods

        /// <summary>
        /// Reads the body as text first so it can go into an exception either way. A status in
        /// ignoreCodes always throws SmartJobManagerApiException, carrying the parsed ErrorResponse
        /// or null if parsing fails. Any other status below 200, or at 300 and above, throws
        /// ArgumentException with the raw body, except 503, which falls through to deserialization.
        /// Example: with ignoreCodes {400, 503}, a 404 gives ArgumentException and a 400 gives
        /// SmartJobManagerApiException.
        /// </summary>
        private async Task<T> ExtractResult<T>(HttpResponseMessage response, params HttpStatusCode[] ignoreCodes)
        {
            string responseString = await response.Content.ReadAsStringAsync();
            if (ignoreCodes.ToList().Contains(response.StatusCode))
            {
                ErrorResponse errorResponse;
                try
                {
                    errorResponse = JsonConvert.DeserializeObject<ErrorResponse>(responseString);
                }
                catch
                {
                    throw new SmartJobManagerApiException(responseString, response.StatusCode, null);
                }
                throw new SmartJobManagerApiException(responseString, response.StatusCode, errorResponse);
            }

            if ((int) response.StatusCode < 200 || ((int) response.StatusCode >= 300 && response.StatusCode != HttpStatusCode.ServiceUnavailable))
            {
                throw new ArgumentException(responseString);
            }

            return JsonConvert.DeserializeObject<T>(responseString);
        }

        /// <summary>
        /// Runs one request and its retries. throwExceptionOnIgnoreCodes decides whether an API
        /// exception that is not retried reaches the caller or is passed to ExceptionHandler, which
        /// returns default(T).
        /// </summary>
        private async Task<T> CallMethod<T>(HttpMethod method, string url, object data, bool throwExceptionOnIgnoreCodes, int retries, params HttpStatusCode[] ignoreCodes)
        {
            HttpStatusCode[] localIgnoreCodes = ignoreCodes;
            try
            {
                // 503 is always added to the codes that throw, so ExtractResult turns it into a
                // SmartJobManagerApiException that the catch below can retry. The caller's array
                // is copied, not modified.
                if (!ignoreCodes.Contains(HttpStatusCode.ServiceUnavailable))
                {
                    var allIgnoredCodes = ignoreCodes.ToList();
                    allIgnoredCodes.Add(HttpStatusCode.ServiceUnavailable);
                    localIgnoreCodes = allIgnoredCodes.ToArray();
                }

                HttpRequestMessage request = new HttpRequestMessage(method, url);
                if (data != null)
                {
                    request.Content = new JsonContent(data);
                }

                if (SessionManager.CurrentSession != null)
                {
                    // Set per request rather than as a default header, so a change of language in
                    // the current session applies to the next call.
                    request.Headers.TryAddWithoutValidation("Accept-Language", SessionManager.CurrentSession.User.Lang);
                }

                var response = await SendAsync(request);
                return await ExtractResult<T>(response, localIgnoreCodes);
            }
            catch (SmartJobManagerApiException fennonoApiException)
            {
                // Only 503s are retried, after a random pause of 1000 to 2999 ms. The recursive
                // call passes the caller's original ignoreCodes, and 503 is added again inside it.
                // retries counts down 5, 4, … 0, after which the 503 goes on like any other
                // ignored code.
                if (fennonoApiException.StatusCode == HttpStatusCode.ServiceUnavailable && retries > 0)
                {
                    int waitTime = new Random().Next(1000, 3000);
                    // Integer division, so the message says 1 or 2 seconds.
                    log.Debug($"The server is busy, and the request will be send in {waitTime / 1000} seconds");
                    await Task.Delay(waitTime);
                    return await CallMethod<T>(method, url, data, throwExceptionOnIgnoreCodes, retries - 1, ignoreCodes);
                }

                if (throwExceptionOnIgnoreCodes)
                {
                    throw;
                }

                // A swallowed API error is logged without a popup and yields default(T), which is
                // null for reference types, so callers must check for it.
                return ExceptionHandler<T>(fennonoApiException, false, url);
            }
            catch (Exception ex)
            {
                log.Error("Error while processing the request.", ex, false);
                // Timeouts and connection failures are rethrown after logging. Anything else, such
                // as the ArgumentException from an unexpected status, shows a popup and yields
                // default(T).
                bool notificationShow = !(ex is TaskCanceledException) && !(ex is HttpRequestException);
                if (!notificationShow)
                {
                    throw;
                }

                return ExceptionHandler<T>(ex, notificationShow, url);
            }
        }

        /// <summary>
        /// Takes the user-facing message from the description field when ex.Message parses as JSON,
        /// as when ExtractResult's ArgumentException carries a JSON error body. If parsing fails,
        /// the text stays "Internal error." and the parse failure is logged.
        /// </summary>
        private static T ExceptionHandler<T>(Exception ex, bool showNotification, string url)
        {
            if (showNotification)
            {
                string errorMessage = "Internal error.";
                try
                {
                    dynamic parsedMessage = JObject.Parse(ex.Message);
                    errorMessage = parsedMessage.description;
                }
                catch (Exception e)
                {
                    log.Error("Error on server that could not be deserialized", e);
                }

                // The popup is skipped while JobManager.StopShowingErrorPopups is set, but the
                // error is still logged below.
                if (!JobManager.StopShowingErrorPopups)
                {
                    PopupAction popup = new PopupAction
                    {
                        Type = PopupAction.ActionTypes.Error,
                        Title = "Error",
                        Text = $"{errorMessage}\r\n{SessionManager.LanguageController.GetTranslation("ContactAdministrator")}"
                    };
                    // Runs on a thread-pool task that is not awaited, so this method returns
                    // default(T) without waiting for the notification.
                    Task.Run(() =>
                    {
                        JobManager.ShowNotification(popup);
                    });
                }
            }
            log.Error("Error on server calling endpoint '" + url + "'.", ex, false);
            return default(T);
        }
        
        #endregion

        #region Public methods
        
        /// <summary>
        /// Only GET and the second PostAsync overload let the caller make ignored codes throw; the
        /// other verbs always pass false.
        /// </summary>
        public async Task<T> GetAsync<T>(string url, bool throwExceptionOnIgnoreCodes = false, params HttpStatusCode[] ignoreCodes)
        {
            return await CallMethod<T>(HttpMethod.Get, url, null, throwExceptionOnIgnoreCodes, ServiceUnavailableRetries, ignoreCodes);
        }

        public async Task<T> PostAsync<T>(string url, object data, params HttpStatusCode[] ignoreCodes)
        {
            return await CallMethod<T>(HttpMethod.Post, url, data, false, ServiceUnavailableRetries, ignoreCodes);
        }

        public async Task<T> PostAsync<T>(string url, object data, bool throwExceptionOnIgnoreCodes, params HttpStatusCode[] ignoreCodes)
        {
            return await CallMethod<T>(HttpMethod.Post, url, data, throwExceptionOnIgnoreCodes, ServiceUnavailableRetries, ignoreCodes);
        }

        public async Task<T> PutAsync<T>(string url, object data, params HttpStatusCode[] ignoreCodes)
        {
            return await CallMethod<T>(HttpMethod.Put, url, data, false, ServiceUnavailableRetries, ignoreCodes);
        }

        /// <summary>
        /// The response is deserialized as object and then discarded.
        /// </summary>
        public async Task DeleteAsync(string url, object data, params HttpStatusCode[] ignoreCodes)
        {
            await CallMethod<object>(HttpMethod.Delete, url, data, false, ServiceUnavailableRetries, ignoreCodes);
        }

        public async Task<T> PatchAsync<T>(string url, object data, params HttpStatusCode[] ignoreCodes)
        {
            return await CallMethod<T>(new HttpMethod("PATCH"), url, data, false, ServiceUnavailableRetries, ignoreCodes);
        }

        private static readonly ILog log = LogManager.GetLogger(typeof(FennoNoApiClient));

        /// <summary>
        /// Accepts a certificate only when the TLS check reported no errors. Otherwise it logs the
        /// policy errors with each chain status as "Status - Information" and rejects the
        /// certificate.
        /// </summary>
        private static bool ValidateFennoNoCertificate(object sender, X509Certificate cert, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
            {
                return true;
            }

            var messages = chain.ChainStatus.Select(x => $"{x.Status} - {x.StatusInformation}");
            log.Error($"Certificate validation error - {sslPolicyErrors}{Environment.NewLine}{string.Join(string.Empty, messages)}");

            return false;
        }

        /// <summary>
        /// The callback is chosen from UniversalSettings at the moment of the call, not cached.
        /// </summary>
        public static System.Net.Security.RemoteCertificateValidationCallback GetServerCertificateCustomValidationCallback()
        {
            if (UniversalSettings.IsUnsecureCommunicationAllowed())
            {
                return (sender, certificate, chain, errors) =>
                {
                    return true;
                };
            }
            return ValidateFennoNoCertificate;
        }
        #endregion
        protected override void Dispose(bool disposing)
        {
            // Only an explicit Dispose resets the shared handler. A finalizer-path call leaves the
            // static state alone and also skips base disposal.
            if (!disposing)
            {
                return;
            }
            // the next client gets a new handler; the clients still using this one keep it
            HttpClientHandler = null;
            base.Dispose(disposing);
        }
    }
}
