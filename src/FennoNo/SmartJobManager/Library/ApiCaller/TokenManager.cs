/*
 * Obtains OAuth bearer tokens of three grant types and installs each on a pair of API clients, one
 * for API v2 and one for v3. RefreshTokenAsync dispatches by TokenType. Each refresh reuses a
 * cached token while IsValid holds; otherwise it posts to auth/token through the v2 client and
 * copies the new access token onto both clients. One semaphore serializes every refresh of any
 * type, so concurrent callers wait instead of requesting tokens side by side. Login-info
 * credentials are kept between refreshes until InvalidateToken clears them.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Library.Session;

namespace FennoNo.SmartJobManager.Library.ApiCaller
{
    public class TokenManager
    {
        private const string SjmSoftwareId = "<software-id>";
        private const string SjmSoftwareSecret = "<software-secret>";
        /// <summary>
        /// Count 1: only one refresh runs at a time across all three token types.
        /// </summary>
        private readonly SemaphoreSlim _semaphoreSlim;
        private readonly FennoNoApiClient _ccHttpClientV2;
        private readonly FennoNoApiClient _ccHttpClientV3;
        private readonly FennoNoApiClient _tuHttpClientV2;
        private readonly FennoNoApiClient _tuHttpClientV3;
        private readonly FennoNoApiClient _liHttpClientV2;
        private readonly FennoNoApiClient _liHttpClientV3;

        /// <summary>
        /// Cached tokens, one per grant type, each checked through IsValid before a new request is
        /// made.
        /// </summary>
        private OauthTokenModel _tokenModelClientCredentials;
        private OauthTokenModel _tokenModelLoginInfo;
        private OauthTokenModel _tokenModelTrustedUser;
        /// <summary>
        /// Credentials from the last login_info refresh that supplied new ones, reused when a later
        /// refresh passes none.
        /// </summary>
        private AuthInfo _actualAuthenticationInformation;

        public TokenManager(FennoNoApiClient ccHttpClientV2, FennoNoApiClient ccHttpClientV3, FennoNoApiClient tuHttpClientV2,
            FennoNoApiClient tuHttpClientV3, FennoNoApiClient liHttpClientV2, FennoNoApiClient liHttpClientV3)
        {
            _semaphoreSlim = new SemaphoreSlim(1, 1);
            _ccHttpClientV2 = ccHttpClientV2;
            _ccHttpClientV3 = ccHttpClientV3;
            _tuHttpClientV2 = tuHttpClientV2;
            _tuHttpClientV3 = tuHttpClientV3;
            _liHttpClientV2 = liHttpClientV2;
            _liHttpClientV3 = liHttpClientV3;
        }

        public async Task RefreshTokenAsync(TokenType tokenType, AuthInfo newAuthenticationInformation = null)
        {
            await RefreshTokenInner(tokenType, newAuthenticationInformation);
        }

        /// <summary>
        /// Clears the user-bound tokens and the saved login credentials, so the next refresh of
        /// those types must request anew, and login_info then needs new credentials. The
        /// client-credentials token stays cached, and Authorization headers already set on the
        /// clients are left in place.
        /// </summary>
        public void InvalidateToken()
        {
            _tokenModelLoginInfo = null;
            _actualAuthenticationInformation = null;
            _tokenModelTrustedUser = null;
        }

        private async Task RefreshTokenInner(TokenType tokenType, AuthInfo newAuthenticationInformation)
        {
            switch (tokenType)
            {
                case TokenType.ClientCredentials:
                    await RefreshTokenClientCredentials();
                    break;
                case TokenType.TrustedUser:
                    // The username comes from the current session, so a session must exist before
                    // a TrustedUser refresh.
                    await RefreshTokenTrustedUser(SessionManager.CurrentSession.User.Username);
                    break;
                case TokenType.LoginInfo:
                    await RefreshTokenLoginInfo(newAuthenticationInformation);
                    break;
                default:
                    throw new ArgumentException($"Token {tokenType} is not supported.", nameof(tokenType));
            }
        }

        private async Task RefreshTokenClientCredentials()
        {
            await _semaphoreSlim.WaitAsync();
            try
            {
                // A valid cached token is written to both clients again, which restores the header
                // if it had been removed.
                if (_tokenModelClientCredentials != null && _tokenModelClientCredentials.IsValid)
                {
                    UpdateAuthorizationHeader(_ccHttpClientV2, _tokenModelClientCredentials.AccessToken);
                    UpdateAuthorizationHeader(_ccHttpClientV3, _tokenModelClientCredentials.AccessToken);
                    return;
                }

                // The old bearer header is dropped from the v2 client before that client posts to
                // auth/token.
                RemoveAuthorizationHeader(_ccHttpClientV2);

                // Passing true with 400 and 401 makes rejected credentials throw
                // SmartJobManagerApiException to the caller. Failures that CallMethod swallows
                // return null instead, which the check below turns into an exception.
                OauthTokenModel result = await _ccHttpClientV2.PostAsync<OauthTokenModel>("auth/token",
                    new OAuthDataModel
                    {
                        ClientId = UniversalSettings.ApiKey,
                        ClientSecret = UniversalSettings.ApiSecret,
                        GrantType = "client_credentials",
                        Scope = "users jobs queues jobs.process credit printers"
                    }, true, HttpStatusCode.BadRequest, HttpStatusCode.Unauthorized);
                _tokenModelClientCredentials = result;

                if (_tokenModelClientCredentials == null)
                {
                    throw new SmartJobManagerApiException("client_credentials authentication failed or timeout");
                }

                UpdateAuthorizationHeader(_ccHttpClientV2, _tokenModelClientCredentials.AccessToken);
                UpdateAuthorizationHeader(_ccHttpClientV3, _tokenModelClientCredentials.AccessToken);
            }
            finally
            {
                _semaphoreSlim.Release();
            }
        }

        private async Task RefreshTokenTrustedUser(string userName)
        {
            await _semaphoreSlim.WaitAsync();
            try
            {
                // Checked after the semaphore is taken; the finally block still releases it when
                // this throws.
                if (string.IsNullOrEmpty(userName))
                {
                    throw new InvalidOperationException("Username must be provided");
                }

                if (_tokenModelTrustedUser != null && _tokenModelTrustedUser.IsValid)
                {
                    UpdateAuthorizationHeader(_tuHttpClientV2, _tokenModelTrustedUser.AccessToken);
                    UpdateAuthorizationHeader(_tuHttpClientV3, _tokenModelTrustedUser.AccessToken);
                    return;
                }

                RemoveAuthorizationHeader(_tuHttpClientV2);

                OauthTokenModel result = await _tuHttpClientV2.PostAsync<OauthTokenModel>("auth/token",
                    new OAuthDataModel
                    {
                        ClientId = UniversalSettings.ApiKey,
                        ClientSecret = UniversalSettings.ApiSecret,
                        GrantType = "trusted_user",
                        UserName = userName,
                        Scope = "users jobs queues jobs.process credit impersonate"
                    }, true, HttpStatusCode.BadRequest, HttpStatusCode.Unauthorized);
                _tokenModelTrustedUser = result;

                if (_tokenModelTrustedUser == null)
                {
                    throw new SmartJobManagerApiException("client_credentials authentication failed or timeout");
                }

                UpdateAuthorizationHeader(_tuHttpClientV2, _tokenModelTrustedUser.AccessToken);
                UpdateAuthorizationHeader(_tuHttpClientV3, _tokenModelTrustedUser.AccessToken);
            }
            finally
            {
                _semaphoreSlim.Release();
            }
        }

        private async Task RefreshTokenLoginInfo(AuthInfo newAuthenticationInformation)
        {
            await _semaphoreSlim.WaitAsync();
            try
            {
                OauthTokenModel tempTokenModel = _tokenModelLoginInfo;
                if (_actualAuthenticationInformation == null && newAuthenticationInformation == null)
                {
                    throw new InvalidOperationException("Authentication information must be provided.");
                }

                // New credentials always force a fresh request, even while the cached token is
                // valid. Without them, a valid cached token is reused.
                if (newAuthenticationInformation != null)
                {
                    _actualAuthenticationInformation = newAuthenticationInformation;
                }
                else if (tempTokenModel != null && tempTokenModel.IsValid)
                {
                    UpdateAuthorizationHeader(_liHttpClientV2, tempTokenModel.AccessToken);
                    UpdateAuthorizationHeader(_liHttpClientV3, tempTokenModel.AccessToken);
                    return;
                }

                RemoveAuthorizationHeader(_liHttpClientV2);
                tempTokenModel = await _liHttpClientV2.PostAsync<OauthTokenModel>("auth/token",
                    new OAuthDataModel
                    {
                        ClientId = UniversalSettings.ApiKey,
                        ClientSecret = UniversalSettings.ApiSecret,
                        GrantType = "login_info",
                        Scope = "users jobs queues jobs.process credit",
                        LoginInfo = _actualAuthenticationInformation
                    }, true, HttpStatusCode.BadRequest, HttpStatusCode.Unauthorized);
                // On failure the cached token is cleared but the saved credentials are kept, so a
                // later call without credentials tries the same ones again.
                if (tempTokenModel == null)
                {
                    _tokenModelLoginInfo = null;
                    throw new SmartJobManagerApiException("login_info authentication failed or timeout");
                }

                UpdateAuthorizationHeader(_liHttpClientV2, tempTokenModel.AccessToken);
                UpdateAuthorizationHeader(_liHttpClientV3, tempTokenModel.AccessToken);
                // The token is cached only after a successful request.
                _tokenModelLoginInfo = tempTokenModel;
            }
            finally
            {
                _semaphoreSlim.Release();
            }
        }

        private void UpdateAuthorizationHeader(HttpClient client, string token)
        {
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        /// <summary>
        /// Leaves following requests on this client without a bearer header until one is set again.
        /// </summary>
        private void RemoveAuthorizationHeader(HttpClient client)
        {
            if (client.DefaultRequestHeaders.Contains("Authorization"))
            {
                client.DefaultRequestHeaders.Remove("Authorization");
            }
        }

        private async Task RequestNewCredentials()
        {
            var client = new FennoNoApiClient($"https://{UniversalSettings.FennoNoAddress}:{UniversalSettings.Port}/api/v3/");
            var credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{SjmSoftwareId}:{SjmSoftwareSecret}"));
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", credentials);

            var clientRequest = new ClientsRequest
            {
                ClientName = "SJM",
                SoftwareId = SjmSoftwareId,
                SoftwareVersion = "8.2",
                Scope= "users jobs queues jobs.process credit impersonate printers"
            };

            var response = await client.PostAsync<ClientsResponse>("clients", clientRequest);
            UniversalSettings.UpdateApiKeyAndSecret(response.ClientId, response.ClientSecret);
        }
    }
}
