/*
 * Wraps the BeldaRo API Client so that callers get typed responses while device sign-in,
 * short-lived response caching and error translation happen inside this class. GetClient lazily
 * builds one shared client and, unless told otherwise, makes sure it carries an unexpired JWT. It
 * first restores a stored token from StorageService and, failing that, registers the device
 * through CreateUser. Most public calls pass a lambda to CheckAuthenticationAndCache. That method
 * may answer from a cached JSON copy, stores fresh results, turns 401 responses into a throttled
 * OnSignInRequested event, and falls back to slightly older cached data when a request fails.
 */
using BeldaRo.Common.Client;
using LanriNia.Common;
using LanriNia.Models;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace LanriNia.Services
{
    class RemoteClientService
    {
        private StorageService _storageService;
        private Client _client;
        /// <summary>
        /// Filled on the first GetDeviceId call, so DeviceHelper is asked only once per instance.
        /// </summary>
        private string _deviceId;
        /// <summary>
        /// Holds the earliest moment the next OnSignInRequested may be raised; it starts at
        /// DateTime.MinValue, so the first 401 always raises it.
        /// </summary>
        private DateTime _lastOnSignInRequest;

        /// <summary>
        /// Starts as an empty handler, so invoking the event with no subscribers does nothing
        /// instead of hitting a null delegate.
        /// </summary>
        public event OnSignInHandler OnSignInRequested = () => { };

        public RemoteClientService(StorageService storageService)
        {
            _storageService = storageService;
        }

        /// <summary>
        /// Returns the deserialized body only when an entry exists and is younger than
        /// cacheLiveTime; otherwise it returns default(T), which callers treat as a miss by
        /// comparing with null. Example: an entry saved 20 seconds ago with a 30 second lifetime is
        /// returned, but at 45 seconds it is not.
        /// </summary>
        private T ExtractFromCache<T>(CachedResponse storedResponse, TimeSpan cacheLiveTime)
        {

            if (storedResponse != null)
            {
                // RequestDate is written with local DateTime.Now, so the comparison also uses
                // local time.
                if (storedResponse.RequestDate.Add(cacheLiveTime) > DateTime.Now)
                {
                    return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(storedResponse.ResponseText);
                }
            }

            return default(T);
        }

        public async Task ClearCache()
        {
            await _storageService.ClearResponsesCache();
        }

        /// <summary>
        /// The client is created once and reused. With checkLogin set, a missing or expired bearer
        /// is replaced first from storage and then, if that fails, by registering the device. Pass
        /// false for endpoints that must work before any account exists.
        /// </summary>
        private async Task<Client> GetClient(bool checkLogin = true)
        {
            if (_client == null)
            {
                _client = new Client(Defaults.ApiUrl, new HttpClient());
            }

            if (checkLogin)
            {
                if (!IsLogined())
                {
                    var isRestored = await RestoreToken();

                    if (!isRestored)
                    {
                        await CreateUser();
                    }
                }
            }

            return _client;
        }

        private void SetBearer(string token)
        {
            _client.Bearer = token;
        }

        /// <summary>
        /// Expects _client to have been created by GetClient. It only reads the token's expiry
        /// claim and does not validate the token, and a malformed string makes ReadJwtToken throw.
        /// </summary>
        public bool IsLogined()
        {
            if (string.IsNullOrEmpty(_client.Bearer))
            {
                return false;
            }

            var handler = new JwtSecurityTokenHandler();
            var jwt = handler.ReadJwtToken(_client.Bearer);

            // ValidTo is in UTC, so it is compared with UtcNow rather than local time.
            return jwt.ValidTo > DateTime.UtcNow;
        }

        public void ClearBearer()
        {
            _client.Bearer = null;
        }

        /// <summary>
        /// An empty stored value leaves the current bearer untouched. The result comes from
        /// IsLogined, so an expired stored token yields false and GetClient goes on to CreateUser.
        /// </summary>
        private async Task<bool> RestoreToken()
        {
            var token = await _storageService.GetObject(StorageServiceKeys.AuthToken);

            if (!string.IsNullOrEmpty(token))
            {
                SetBearer(token);
            }

            return IsLogined();
        }

        /// <summary>
        /// Runs an API call with caching and error translation. When useCache is set, a cached
        /// result up to 30 seconds old is returned without calling the API, and a fresh result
        /// replaces the cache entry. When the call fails at the network level, a cached result up
        /// to one minute old is returned instead. Because the stored entry is only loaded when
        /// useCache is set, non-cached calls never get this fallback and always throw.
        /// </summary>
        private async Task<T> CheckAuthenticationAndCache<T>(Func<Task<T>> action, bool useCache)
        {
            try
            {
                // The cache key is the name of the delegate's method, so each entry is tied to the
                // lambda passed in rather than to its arguments.
                var actionName = action.Method.Name;
                CachedResponse storedResponse = null;

                if (useCache)
                {
                    storedResponse = await _storageService.GetResponseFromCache(actionName);
                    var cachedResponse = ExtractFromCache<T>(storedResponse, TimeSpan.FromSeconds(30));
                    if (cachedResponse != null)
                    {
                        return cachedResponse;
                    }
                }

                try
                {
                    var result = await action.Invoke();
                    if (useCache)
                    {
                        var response = new CachedResponse()
                        {
                            Name = actionName,
                            RequestDate = DateTime.Now,
                            ResponseText = Newtonsoft.Json.JsonConvert.SerializeObject(result)
                        };

                        _storageService.CacheResponse(response);
                    }

                    return result;
                }
                catch (ApiException aex)
                {
                    if (aex.StatusCode != 401)
                    {
                        throw;
                    }

                    // Throttles the event to at most once per minute. Example: a 401 at 10:00:00
                    // raises it and sets the next allowed time to 10:01:00, so a second 401 at
                    // 10:00:30 only throws.
                    if (_lastOnSignInRequest < DateTime.Now)
                    {
                        _lastOnSignInRequest = DateTime.Now + TimeSpan.FromMinutes(1);
                        OnSignInRequested?.Invoke();
                    }

                    // The original exception is kept as the inner exception, and status 401 is
                    // kept so callers can detect the need to sign in.
                    throw new ApiException("Authentication required", 401, string.Empty, null, aex);
                }
                catch (HttpRequestException httpException)
                {
                    // Allows an older entry (one minute rather than 30 seconds) when the server
                    // cannot be reached, so data that has just gone stale can still be shown.
                    var cachedResponse = ExtractFromCache<T>(storedResponse, TimeSpan.FromMinutes(1));
                    if (cachedResponse == null)
                    {
                        // Network failures with no usable cache entry are also reported as
                        // ApiException with status 401, carrying the original exception as the
                        // inner exception.
                        throw new ApiException("Unable reach destination server", 401, string.Empty, null, httpException);
                    }

                    return cachedResponse;
                }
                catch (System.IO.IOException ioException)
                {
                    var cachedResponse = ExtractFromCache<T>(storedResponse, TimeSpan.FromMinutes(1));
                    if (cachedResponse == null)
                    {
                        throw new ApiException("Unexpected network error", 401, string.Empty, null, ioException);
                    }

                    return cachedResponse;
                }
                catch (Exception ex)
                {
                    var cachedResponse = ExtractFromCache<T>(storedResponse, TimeSpan.FromMinutes(1));
                    if (cachedResponse == null)
                    {
                        throw new ApiException("Unexpected network error occured", 401, string.Empty, null, ex);
                    }

                    return cachedResponse;
                }
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// The device id is what CreateUser sends to register this device.
        /// </summary>
        public string GetDeviceId()
        {
            if (string.IsNullOrEmpty(_deviceId))
            {
                _deviceId = DeviceHelper.GetDeviceId();
            }

            return _deviceId;
        }

        /// <summary>
        /// Returns true only when the request under ApiUrl completes with a success response.
        /// HttpWebRequest throws on timeouts, DNS failures and error status codes, and the catch
        /// turns all of these into false.
        /// </summary>
        public async Task<bool> CheckForInternetConnection(int timeoutMs = 10000)
        {
            try
            {
                // The trailing slash is trimmed so that joining the path never produces a double
                // slash.
                var url = $"{Defaults.ApiUrl.TrimEnd('/')}/generate_204";

                var request = (HttpWebRequest)WebRequest.Create(url);
                request.KeepAlive = false;
                request.Timeout = timeoutMs;
                using var response = (HttpWebResponse)await request.GetResponseAsync();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Registers the device and, on success with a non-empty JWT, stores the token and the UTC
        /// sign-in time before setting it as the bearer, so RestoreToken can reuse it after a
        /// restart. An unsuccessful response is still returned, without any bearer change.
        /// </summary>
        public async Task<CreateUserResponse> CreateUser()
        {
            var deviceId = GetDeviceId();

            var client = _client ?? await GetClient();
            var user = await client.V1UserPostAsync(new CreateUserBody() { DeviceId = deviceId });
            if (user?.Success == true)
            {
                if (!string.IsNullOrEmpty(user?.User.Jwt))
                {
                    await _storageService.SaveObject(user.User.Jwt, StorageServiceKeys.AuthToken);
                    await _storageService.SaveObject(DateTime.UtcNow.ToString(), StorageServiceKeys.LastSignInDate);

                    SetBearer(user.User.Jwt);
                }
            }

            return user;
        }

        /// <summary>
        /// Uses GetClient(false), so the minimum-version check does not trigger token restore or
        /// user creation.
        /// </summary>
        public async Task<MinVersionResponse> GetApiMinVersion()
        {
            var client = await GetClient(false);

            return await client.MinversionAsync();
        }

        /// <summary>
        /// Cached call: repeated requests within 30 seconds are served from storage.
        /// </summary>
        public async Task<UserInfoResponse> GetUserInfo()
        {
            return await CheckAuthenticationAndCache<UserInfoResponse>(async () =>
            {
                var client = await GetClient();

                return await client.V1UserGetAsync();
            }, true);
        }

        public async Task<UserSubscriptionResponse> GetUserSubscription()
        {
            return await CheckAuthenticationAndCache<UserSubscriptionResponse>(async () =>
            {
                var client = await GetClient();

                return await client.V1UserSubscriptionAsync();
            }, true);
        }

        /// <summary>
        /// Not cached, because each call must reach the server to send a new code.
        /// </summary>
        public async Task<SendVerificationCodeResponse> SendVerificationCode(string email, string name)
        {
            return await CheckAuthenticationAndCache<SendVerificationCodeResponse>(async () =>
            {
                var client = await GetClient();

                return await client.V1UserSendVerificationCodeAsync(new SendVerificationCodeBody()
                { Email = email, Name = name });
            }, false);
        }

        public async Task<VerifyEmailCodeResponse> VerifyCode(string email, string verificationCode, string hash, string name)
        {
            return await CheckAuthenticationAndCache<VerifyEmailCodeResponse>(async () =>
            {
                var client = await GetClient();

                return await client.V1UserVerifyEmailCodeAsync(new VerifyEmailCodeBody()
                {
                    Email = email,
                    Code = verificationCode,
                    Hash = hash,
                    Name = name
                });
            }, false);
        }

        public async Task<PlansResponse> GetPlans()
        {
            return await CheckAuthenticationAndCache<PlansResponse>(async () =>
            {
                var client = await GetClient();

                return await client.V1PlanAsync();
            }, true);
        }

        public async Task<PlanPeriodsResponse> GetPlanPeriods()
        {
            return await CheckAuthenticationAndCache<PlanPeriodsResponse>(async () =>
            {
                var client = await GetClient();

                return await client.V1PlanPeriodsAsync();
            }, true);
        }

        public async Task<CountriesResponse> GetCountries()
        {
            return await CheckAuthenticationAndCache<CountriesResponse>(async () =>
            {
                var client = await GetClient();

                return await client.V1ServerCountriesAsync();
            }, true);
        }

        /// <summary>
        /// Not cached, so each call asks the server again.
        /// </summary>
        public async Task<ClosestServerResponse> GetClosestServer()
        {
            return await CheckAuthenticationAndCache<ClosestServerResponse>(async () =>
            {
                var client = await GetClient();

                return await client.V1ServerClosestAsync();
            }, false);
        }

        public async Task<CountryServerResponse> GetCountryServer(string countryIso3Code)
        {
            return await CheckAuthenticationAndCache<CountryServerResponse>(async () =>
            {
                var client = await GetClient();

                return await client.V1ServerCountryAsync(new CountryServerBody()
                {
                    CountryIsoCode = countryIso3Code
                });

            }, false);
        }

        /// <summary>
        /// Payment links are never cached, so each call requests a new link.
        /// </summary>
        public async Task<PayPalSubscriptionResponse> GeneratePayPalSubscriptionLink(int planId, int planPeriodId)
        {
            return await CheckAuthenticationAndCache<PayPalSubscriptionResponse>(async () =>
            {
                var client = await GetClient();

                return await client.V1PlanPaypalSubscriptionAsync(new PayPalSubscriptionBody()
                {
                    PlanId = planId,
                    PlanPeriodId = planPeriodId
                });
            }, false);
        }

        public async Task<NowPaymentsInvoiceResponse> GenerateNowPaymentsInvoiceLink(int planId, int planPeriodId)
        {
            return await CheckAuthenticationAndCache<NowPaymentsInvoiceResponse>(async () =>
            {
                var client = await GetClient();

                return await client.V1PlanNowpaymentsInvoiceAsync(new NowPaymentsInvoiceBody()
                {
                    PlanId = planId,
                    PlanPeriodId = planPeriodId
                });
            }, false);
        }
    }
}
