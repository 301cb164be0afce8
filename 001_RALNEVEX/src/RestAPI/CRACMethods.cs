using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RALNEVEX.RestAPI.CRACRequest;
using RALNEVEX.RestAPI.CRACResponse;

namespace RALNEVEX.RestAPI
{
    /// <summary>
    /// The enterprise server's REST calls: JSON over HTTP to the address given, or to
    /// Security.SOEURL. A server that cannot be reached or answers an error gives a failed
    /// response, never a throw, so a reading stays pending.
    /// </summary>
    public class CRACMethods
    {
        private static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        private async Task<T> Post<T>(string url, string route, object request, string session = null) where T : Response, new()
        {
            try
            {
                using (var message = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(url.TrimEnd('/') + "/"), route)))
                {
                    message.Content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
                    if (!string.IsNullOrEmpty(session))
                        message.Headers.Add("X-Session", session);
                    using (HttpResponseMessage answer = await client.SendAsync(message))
                    {
                        string body = await answer.Content.ReadAsStringAsync();
                        if (answer.IsSuccessStatusCode)
                            return JsonConvert.DeserializeObject<T>(body);
                        return new T { IsSuccess = false, Message = answer.StatusCode + " " + body };
                    }
                }
            }
            catch (Exception ex)
            {
                VSAppCenter.TrackError(ex, new Dictionary<string, string> { { "route", route } });
                return new T { IsSuccess = false, Message = ex.Message };
            }
        }

        public Task<Response> SubmitOmron(OmronRequest request, string url) => Post<Response>(url, "api/readings/Omron", request);
        public Task<Response> SubmitOneTouch(OneTouchRequest request, string url) => Post<Response>(url, "api/readings/OneTouch", request);
        public Task<Response> SubmitForaPremiumV10(ForaPremiumV10Request request, string url) => Post<Response>(url, "api/readings/ForaPremiumV10", request);
        public Task<Response> SubmitReliOnPremierBLU(ReliOnPremierBLURequest request, string url) => Post<Response>(url, "api/readings/ReliOnPremierBLU", request);
        public Task<Response> SubmitTrueMetrixAir(TrueMetrixAirRequest request, string url) => Post<Response>(url, "api/readings/TrueMetrixAir", request);
        public Task<IndieHealth51_1490Response> SubmitIndieHealth51_1490(IndieHealth51_1490Request request, string url) => Post<IndieHealth51_1490Response>(url, "api/readings/IndieHealth51_1490", request);
        public Task<IndieHealth51_102Response> SubmitIndieHealth51_102(IndieHealth51_102Request request, string url) => Post<IndieHealth51_102Response>(url, "api/readings/IndieHealth51_102", request);
        public Task<Response> SubmitIndieHealthTS42B(IndieHealthTS42BRequest request, string url) => Post<Response>(url, "api/readings/IndieHealthTS42B", request);
        public Task<Response> SubmitChoiceMMedMD300CI218(ChoiceMMedMD300CI218Request request, string url) => Post<Response>(url, "api/readings/ChoiceMMedMD300CI218", request);

        public Task<LoginResponse> Login(LoginRequest request) => Post<LoginResponse>(Security.SOEURL, "api/login", request);

        /// <summary>Registers the serial number and answers whom the meter is assigned to.</summary>
        public Task<DeviceResponse> DeviceRequest(DeviceRequest request, string session) => Post<DeviceResponse>(Security.SOEURL, "api/devices", request, session);

        public Task<DeviceResponse> AssignDeviceRequest(AssignDeviceRequest request, string session) => Post<DeviceResponse>(Security.SOEURL, "api/devices/assign", request, session);

        public Task<SitesResponse> SiteRequest(string session) => Post<SitesResponse>(Security.SOEURL, "api/sites", new object(), session);

        public Task<PatientsResponse> PatientRequest(string session, int siteId) => Post<PatientsResponse>(Security.SOEURL, "api/patients", new { SiteID = siteId }, session);
    }
}
