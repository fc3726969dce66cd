/*
 * Wraps the server's REST API for the job manager. Each public method first asks the shared
 * TokenManager to refresh the kind of token it needs, then sends one request through the matching
 * client: the `_cc` clients go with ClientCredentials, the `_tu` clients with TrustedUser, and the
 * `_li` clients with LoginInfo. Each of the three groups has a v2 and a v3 client, all built from
 * one URL. UpdateUserAccounts fills a user's accounts and balances from the server settings in
 * SessionManager.CurrentServerInfo. It fills credit before quota, because the credit step resets
 * Balances.
 */
using log4net;
using Microsoft.CSharp.RuntimeBinder;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Library.Search;
using FennoNo.SmartJobManager.Library.Session;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace FennoNo.SmartJobManager.Library.ApiCaller
{
    public class FennoNoApiCaller : IDisposable
    {
        private const int UserLimit = 1000;
        /// <summary>
        /// HTTP 422 has no member in HttpStatusCode, so GetPriceList casts this number both to pass
        /// it as an ignored code and to match it in its exception filter.
        /// </summary>
        private const int UnprocessableEntityStatusCode = 422;
        /// <summary>
        /// Replace swaps every occurrence of this text in the URL, so ".../api/v2/" becomes
        /// ".../api/v3/" for the v3 clients.
        /// </summary>
        private const string V2 = "v2";
        private const string V3 = "v3";

        private readonly log4net.ILog _log;

        /// <summary>
        /// Six separate clients are kept, one per token type and API version, so each can carry its
        /// own token.
        /// </summary>
        private readonly FennoNoApiClient _ccHttpClientV2;
        private readonly FennoNoApiClient _ccHttpClientV3;
        private readonly FennoNoApiClient _tuHttpClientV2;
        private readonly FennoNoApiClient _tuHttpClientV3;
        private readonly FennoNoApiClient _liHttpClientV2;
        private readonly FennoNoApiClient _liHttpClientV3;
        private readonly TokenManager _tokenManager;

        /// <summary>
        /// Makes Dispose idempotent: a second call returns before touching the clients again.
        /// </summary>
        private bool _disposed;

        public FennoNoApiCaller(string baseAddress, string apiAddress)
        {
            BaseAddress = baseAddress;
            // The two parts are joined with no separator added, so they must already fit together
            // as given.
            string url = baseAddress + apiAddress;

            _log = LogManager.GetLogger(typeof(FennoNoApiCaller));

            _ccHttpClientV2 = new FennoNoApiClient(url);
            _ccHttpClientV3 = new FennoNoApiClient(url.Replace(V2, V3));

            _tuHttpClientV2 = new FennoNoApiClient(url);
            _tuHttpClientV3 = new FennoNoApiClient(url.Replace(V2, V3));

            _liHttpClientV2 = new FennoNoApiClient(url);
            _liHttpClientV3 = new FennoNoApiClient(url.Replace(V2, V3));

            // The token manager receives all six clients so that a refresh can reach the clients
            // of the requested token type.
            _tokenManager = new TokenManager(_ccHttpClientV2, _ccHttpClientV3,
                _tuHttpClientV2, _tuHttpClientV3, _liHttpClientV2, _liHttpClientV3);
        }

        public string BaseAddress { get; }

        public async Task<ServerInfoModel> GetServerInfo()
        {
            await _tokenManager.RefreshTokenAsync(TokenType.ClientCredentials);

            // ServiceUnavailable is passed as an ignored code rather than left to fail the call.
            return await _ccHttpClientV3.GetAsync<ServerInfoModel>("server/config", ignoreCodes: HttpStatusCode.ServiceUnavailable);
        }

        public async Task<User> CreateUser(string username)
        {
            await _tokenManager.RefreshTokenAsync(TokenType.ClientCredentials);

            var body = new UserBasicInfo { Username = username, Fullname = username };
            return await _ccHttpClientV2.PostAsync<User>("users", body);
        }

        public async Task<User> GetUser(string username, bool updateAccounts)
        {
            User user = null;
            await _tokenManager.RefreshTokenAsync(TokenType.ClientCredentials);

            // The username is escaped because it goes into the query string; a NotFound reply is
            // ignored, and a null collection then yields a null user.
            UserCollection users = await _ccHttpClientV3
                .GetAsync<UserCollection>($"users/find?username={Uri.EscapeDataString(username)}&include=policies", ignoreCodes: HttpStatusCode.NotFound);

            user = users?.Users.FirstOrDefault();

            // Accounts are loaded only on request, and only for a user that was found.
            if (updateAccounts && user != null)
            {
                await UpdateUserAccounts(user);
            }

            return user;
        }

        public async Task<List<Job>> GetJobs()
        {
            var ipAddresses = string.Empty;

            string hostname = Constants.Hostname.ToUpper();
            if (!string.IsNullOrEmpty(hostname))
            {
                ipAddresses += "&addresses[]=" + hostname; 
                // The ".LOCAL." variant is added only when the name does not already end with it,
                // so the name never appears twice.
                if (!hostname.EndsWith(".LOCAL."))
                {
                    ipAddresses += "&addresses[]=" + hostname + ".LOCAL.";
                }
            }

            if (NetworkManager.IpAddresses != null && NetworkManager.IpAddresses.Any())
            {
                ipAddresses += "&addresses[]=" + string.Join("&addresses[]=", NetworkManager.IpAddresses);
            }

            // The check runs before any token refresh, so no request is made when the machine has
            // no hostname and no address.
            if (ipAddresses == string.Empty)
            {
                throw new Exception("Cannot find any hostname or ip address.");
            }

            await _tokenManager.RefreshTokenAsync(TokenType.ClientCredentials);

            var priceForUserId = SessionManager.CurrentSession.UserId;
            var submitter = UniversalSettings.GetEnvironmentUser();
            var url = $"jobs/paused?submitter={submitter}&priceForUserId={priceForUserId}{ipAddresses}";
            JobResponse response = await _ccHttpClientV3.GetAsync<JobResponse>(url);

            return response.Jobs;
        }

        public async Task<PrintMultipleJobsResponse> PrintJobs(List<int> jobs, string username, int? project, string account, HttpStatusCode[] ignoreCodes = null)
        {
            await _tokenManager.RefreshTokenAsync(TokenType.ClientCredentials);

            var body = new PrintMultipleJobsRequest
            {
                JobsIds = jobs,
                Owner = username,
                ProjectId = project,
                Account = account
            };

            // A null ignoreCodes selects the overload that takes no codes; otherwise the extra
            // flag and the codes are passed through.
            return ignoreCodes == null
                ? await _ccHttpClientV3.PostAsync<PrintMultipleJobsResponse>("jobs/process", body)
                : await _ccHttpClientV3.PostAsync<PrintMultipleJobsResponse>("jobs/process", body, true, ignoreCodes);
        }

        public async Task<PrintMultipleJobsResponse> AnswerQuestions(int jobId, Answers answers)
        {
            await _tokenManager.RefreshTokenAsync(TokenType.ClientCredentials);

            // Posts the answers to the script endpoint of the given job, with ResetContent passed
            // as an ignored code.
            return await _ccHttpClientV3.PostAsync<PrintMultipleJobsResponse>($"jobs/{jobId}/script", answers, true, HttpStatusCode.ResetContent);
        }

        public async Task DeleteJobs(List<int> jobs)
        {
            await _tokenManager.RefreshTokenAsync(TokenType.ClientCredentials);

            // The job ids are sent as the request body, and the response is discarded.
            await _ccHttpClientV3.PostAsync<object>("jobs/delete", jobs);
        }

        public async Task<User> ValidateUser(AuthInfo authInfo)
        {
            // Rejects an Unknown login type before any token request is made.
            if (authInfo.Type == LoginInfoType.Unknown)
            {
                throw new ArgumentException("Unknown login type");
            }

            // The login token is built from authInfo, so "users/me" returns the user those
            // credentials belong to.
            await _tokenManager.RefreshTokenAsync(TokenType.LoginInfo, authInfo);

            var user = await _liHttpClientV2.GetAsync<User>("users/me?include=policies");
            if (user != null)
            {
                await UpdateUserAccounts(user);
            }

            return user;
        }

        public async Task<List<Project>> GetProjects(int limit = 100, string searchString = null, SearchMode searchMode = SearchMode.Contains, SearchProperty searchProperty = SearchProperty.Code)
        {
            await _tokenManager.RefreshTokenAsync(TokenType.TrustedUser);

            // With no search text only the limit is sent; otherwise BuildQuery supplies a filter
            // that is already escaped.
            if (string.IsNullOrEmpty(searchString))
            {
                ProjectsResponse response = await _tuHttpClientV3.GetAsync<ProjectsResponse>($"projects?limit={limit}");
                return response?.Projects;
            }

            string query = BuildQuery(searchString, searchMode, searchProperty);
            ProjectsResponse searchResponse = await _tuHttpClientV3.GetAsync<ProjectsResponse>($"projects?limit={limit}&query={query}");
            return searchResponse?.Projects;
        }

        public async Task<List<UserBasicInfo>> GetUsers(int limit, string searchString = null, SearchMode searchMode = SearchMode.Contains, SearchProperty searchProperty = SearchProperty.Code)
        {
            await _tokenManager.RefreshTokenAsync(TokenType.ClientCredentials);

            // Only searchString reaches this query, escaped as a whole.
            var query = $"queues/udt:sjm/users?start=0&limit={limit}";
            if (!string.IsNullOrEmpty(searchString))
            {
                query += "&query=" + Uri.EscapeDataString(searchString);
            }

            var users = await _ccHttpClientV3.GetAsync<UserCollection>(query, ignoreCodes: HttpStatusCode.NotFound);
            // Always returns a list, empty when the reply was ignored or had no users, never null.
            return users?.Users?.Length > 0 ? new List<UserBasicInfo>(users.Users) : new List<UserBasicInfo>();
        }

        public async Task<Project> UpdateProject(int id, bool value)
        {
            await _tokenManager.RefreshTokenAsync(TokenType.TrustedUser);

            var projectFavorite = new ProjectFavorite { Favorite = value };
            // The PATCH body carries only the favorite flag.
            return await _tuHttpClientV2.PatchAsync<Project>($"projects/{id}", projectFavorite);
        }

        public async Task UpdateCurrentUserAccounts(bool withAccountDetails = false)
        {
            await UpdateUserAccounts(SessionManager.CurrentSession.User, withAccountDetails);
        }

        /// <summary>
        /// Uses a new HttpClient with no token and BaseAddress alone, not the API address, so
        /// source must be relative to the server base.
        /// </summary>
        public async Task<Stream> DownloadFile(string source)
        {
            var client = new HttpClient();
            var request = new HttpRequestMessage(HttpMethod.Get, BaseAddress + source);
            HttpResponseMessage response = await client.SendAsync(request);

            return await response.Content.ReadAsStreamAsync();
        }

        public void LogoutUser()
        {
            _tokenManager.InvalidateToken();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Managed clients are released only when called from Dispose; the flag is set first, so a
        /// repeat call returns at once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposing || _disposed)
            {
                return;
            }

            _disposed = true;
            _ccHttpClientV2?.Dispose();
            _ccHttpClientV3?.Dispose();
            _tuHttpClientV2?.Dispose();
            _tuHttpClientV3?.Dispose();
            _liHttpClientV2?.Dispose();
            _liHttpClientV3?.Dispose();
        }

        private bool ContainsCaseInsensitive(string str, string containStr)
        {
            return str.IndexOf(containStr, StringComparison.OrdinalIgnoreCase) != -1;
        }

        /// <summary>
        /// Maps the mode to an operator and the property to a filter expression. Single quotes are
        /// doubled before escaping so that the text stays inside its quoted literal. For example,
        /// "ab c" with StartsWith and CodeOrName gives "code=^'ab%20c' or name=^'ab%20c'". Any
        /// other mode or property throws ArgumentException.
        /// </summary>
        private string BuildQuery(string searchString, SearchMode searchMode, SearchProperty searchProperty)
        {
            string mode;
            switch (searchMode)
            {
                case SearchMode.Contains:
                    mode = "~";
                    break;
                case SearchMode.StartsWith:
                    mode = "^";
                    break;
                default:
                    throw new ArgumentException($"value {searchMode} is not supported", nameof(searchMode));
            }

            string search = Uri.EscapeDataString(searchString.Replace("'", "''"));

            switch (searchProperty)
            {
                case SearchProperty.Code:
                    return $"code={mode}'{search}'";
                case SearchProperty.Name:
                    return $"name={mode}'{search}'";
                case SearchProperty.CodeOrName:
                    return $"code={mode}'{search}' or name={mode}'{search}'";
                default:
                    throw new ArgumentException($"value {searchProperty} is not supported", nameof(searchProperty));
            }
        }

        /// <summary>
        /// Adds one combined balance for all quota accounts, fetched with a single balance request.
        /// This must run after UpdateUserCredit, because that method replaces Balances and would
        /// drop this entry.
        /// </summary>
        private async Task UpdateUserQuota(AccountsModel accounts, User user)
        {
            user.HasQuotaEnabled = accounts.Quota != null && accounts.Quota.Enabled;
            var quotaAccounts = accounts.Accounts.Where(account => account.Type == "quota").ToList();

            if (quotaAccounts.Any())
            {
                QuotaInfo quota = await _ccHttpClientV3.GetAsync<QuotaInfo>($"users/{user.Id}/accounts/quota/balance", ignoreCodes: HttpStatusCode.ServiceUnavailable);
                // A null result, as when ServiceUnavailable is ignored, leaves the user without a
                // quota balance but does not fail the update.
                if (quota == null)
                {
                    return;
                }

                user.Balances.Add(new AccountBalanceInfo("quota", quotaAccounts, quota));
            }
        }

        private async Task UpdateUserCredit(AccountsModel accounts, User user)
        {
            user.HasCreditEnabled = accounts.Credit != null && accounts.Credit.Enabled;
            // Starts Balances afresh, which is why quota is filled only after this step.
            user.Balances = new List<AccountBalanceInfo>();

            var creditAccounts = accounts.Accounts.Where(account => account.Type == "credit").ToList();

            foreach (var creditAccount in creditAccounts)
            {
                CreditInfo credit;

                // External accounts open a new payment session, using a fresh GUID as the client
                // id on every call. Other accounts take their balance from the account's price
                // limit, with no request.
                if (creditAccount.Reference == "externalAccount")
                {
                    var clientId = Guid.NewGuid().ToString();
                    var body = new CreatePaymentSessionRequest { ClientId = clientId, Username = user.Username };
                    credit = await _ccHttpClientV3.PostAsync<CreditPaymentSession>("accounts/externalAccount/sessions", body, false, HttpStatusCode.ServiceUnavailable);
                }
                else
                {
                    double balance = creditAccount.Limits.Price.Value;
                    credit = new CreditInfo { Balance = new CreditBalance { Amount = balance } };
                }

                // A credit account whose session request returned null is skipped, so the others
                // still get a balance.
                if (credit == null)
                {
                    continue;
                }

                // Each credit account gets its own balance entry, unlike quota, which groups all
                // its accounts into one.
                user.Balances.Add(new AccountBalanceInfo("credit", new List<Account> { creditAccount }, credit));
            }
        }

        public async Task UpdateUserAccounts(User user, bool accountDetails = false)
        {
            // Both lists are reset first, so every early return leaves the user with empty lists
            // rather than stale data.
            user.Accounts = new List<Account>();
            user.Balances = new List<AccountBalanceInfo>();

            // When the server has neither quota nor credit enabled, no token refresh or request is
            // made.
            if (!SessionManager.CurrentServerInfo.Quota.Enabled && !SessionManager.CurrentServerInfo.Credit.Enabled)
            {
                return;
            }

            await _tokenManager.RefreshTokenAsync(TokenType.ClientCredentials);

            var accounts = await _ccHttpClientV3.GetAsync<AccountsModel>($"users/{user.Id}/accounts", ignoreCodes: HttpStatusCode.ServiceUnavailable);
            if (accounts == null)
            {
                return;
            }

            user.Accounts = accounts.Accounts;

            if (SessionManager.CurrentServerInfo.Credit.Enabled)
            {
                await UpdateUserCredit(accounts, user);
            }

            // Quota balances are fetched only when account details are requested, since they cost
            // an extra request.
            if (SessionManager.CurrentServerInfo.Quota.Enabled & accountDetails)
            {
                await UpdateUserQuota(accounts, user);
            }
        }

        public async Task<UserPriceList> GetPriceList(int userId)
        {
            await _tokenManager.RefreshTokenAsync(TokenType.ClientCredentials);

            try
            {
                // A 422 reply is made to throw, so the filter below can log it and return null;
                // any other error propagates.
                return await _ccHttpClientV3.GetAsync<UserPriceList>($"priceList?userId={userId}", throwExceptionOnIgnoreCodes: true, ignoreCodes: (HttpStatusCode)UnprocessableEntityStatusCode);
            }
            catch (SmartJobManagerApiException ex) when ((int)ex.StatusCode == UnprocessableEntityStatusCode)
            {
                _log.Info("There are no printers using the no terminal profile.");

                return null;
            }
        }

        public async Task<List<Queue>> GetQueues()
        {
            await _tokenManager.RefreshTokenAsync(TokenType.ClientCredentials);

            // Requests queues in every state along with their client data; a null response, as
            // when ServiceUnavailable is ignored, yields null.
            var response = await _ccHttpClientV3.GetAsync<QueueResponse>("queues?include=client&state=all", ignoreCodes: HttpStatusCode.ServiceUnavailable);
            return response?.Queues;
        }
    }
}
