using Newtonsoft.Json;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace BeldaRo.Common.Client
{
    /// <summary>
    /// Client of the service's HTTP API. Every answer is JSON; a non-2xx status throws ApiException.
    /// </summary>
    public class Client
    {
        private readonly string _baseUrl;
        private readonly HttpClient _httpClient;

        public Client(string baseUrl, HttpClient httpClient)
        {
            _baseUrl = baseUrl.TrimEnd('/') + "/";
            _httpClient = httpClient;
        }

        /// <summary>
        /// JWT sent as the Authorization bearer; null sends no header.
        /// </summary>
        public string Bearer { get; set; }

        public Task<Response> MinversionAsync() => SendAsync<Response>(HttpMethod.Get, "minversion");

        public Task<Response2> V1UserPostAsync(Body body) => SendAsync<Response2>(HttpMethod.Post, "v1/user", body);

        public Task<Response3> V1UserGetAsync() => SendAsync<Response3>(HttpMethod.Get, "v1/user");

        public Task<Response6> V1UserSubscriptionAsync() => SendAsync<Response6>(HttpMethod.Get, "v1/user/subscription");

        public Task<Response4> V1UserSendVerificationCodeAsync(Body2 body) => SendAsync<Response4>(HttpMethod.Post, "v1/user/send-verification-code", body);

        public Task<Response5> V1UserVerifyEmailCodeAsync(Body3 body) => SendAsync<Response5>(HttpMethod.Post, "v1/user/verify-email-code", body);

        public Task<Response9> V1PlanAsync() => SendAsync<Response9>(HttpMethod.Get, "v1/plan");

        public Task<Response10> V1PlanPeriodsAsync() => SendAsync<Response10>(HttpMethod.Get, "v1/plan/periods");

        public Task<Response13> V1ServerCountriesAsync() => SendAsync<Response13>(HttpMethod.Get, "v1/server/countries");

        public Task<Response11> V1ServerClosestAsync() => SendAsync<Response11>(HttpMethod.Get, "v1/server/closest");

        public Task<Response12> V1ServerCountryAsync(Body6 body) => SendAsync<Response12>(HttpMethod.Post, "v1/server/country", body);

        public Task<Response7> V1PlanPaypalSubscriptionAsync(Body4 body) => SendAsync<Response7>(HttpMethod.Post, "v1/plan/paypal-subscription", body);

        public Task<Response8> V1PlanNowpaymentsInvoiceAsync(Body5 body) => SendAsync<Response8>(HttpMethod.Post, "v1/plan/nowpayments-invoice", body);

        private async Task<T> SendAsync<T>(HttpMethod method, string route, object body = null)
        {
            using var request = new HttpRequestMessage(method, _baseUrl + route);

            if (!string.IsNullOrEmpty(Bearer))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Bearer);
            }

            if (body != null)
            {
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            }

            using var response = await _httpClient.SendAsync(request);
            var text = await response.Content.ReadAsStringAsync();
            var status = (int)response.StatusCode;

            if (status < 200 || status > 299)
            {
                var headers = response.Headers.ToDictionary(h => h.Key, h => h.Value);
                throw new ApiException($"The HTTP status code of the response was not expected ({status}).", status, text, headers, null);
            }

            return JsonConvert.DeserializeObject<T>(text);
        }
    }
}
