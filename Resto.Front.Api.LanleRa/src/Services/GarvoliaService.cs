/*
 * Posts JSON requests to the configured loyalty server and turns the replies into typed response
 * objects. Each public method serializes its request through Send, which adds the key, branch and
 * POS headers and joins the path to the server address. Send returns the raw body, which the
 * caller deserializes. When Log is true, Send also logs the URL, the request, the response (cut to
 * MaxLogLength characters) and errors.
 */
using Newtonsoft.Json;
using Resto.Front.Api.LanleRa.Extensions;
using Resto.Front.Api.LanleRa.Model;
using Resto.Front.Api.LanleRa.Services.Cfg;
using System;
using System.IO;
using System.Net;

namespace Resto.Front.Api.LanleRa.Services
{
    internal class GarvoliaService : IGarvoliaService
    {
        /// <summary>
        /// Sent as the X-Source-Name header on every request.
        /// </summary>
        private const string XSourceName = "Talrodex";

        /// <summary>
        /// The most response characters written to the log.
        /// </summary>
        private const int MaxLogLength = 5000;

        /// <summary>
        /// Turns all of Send's logging on or off, and it starts on.
        /// </summary>
        public bool Log { get; set; } = true;

        private readonly ISettingsService _settings;

        public GarvoliaService(ISettingsService settings)
        {
            _settings = settings;
        }

        /// <summary>
        /// Returns the raw response body. For an HTTP error it returns the error response body, so
        /// callers can still read status and errors. It returns null when there is no body or on
        /// any other exception. Deserializing an empty string in its place gives null; Submit,
        /// CancelPayment and GetMemberDetails still throw on it, which their callers take as the
        /// failure.
        /// </summary>
        private string Send(object request, string path, string query = null)
        {

            PluginContext.Log.StartMethod();
            try
            {
                // UploadString with a URL and a body issues a POST.
                using (var client = new WebClient())
                {
                    // The body is sent and read as UTF-8, as the header says.
                    client.Encoding = System.Text.Encoding.UTF8;
                    client.Headers.Add("Content-Type", "application/json;charset=UTF-8");
                    client.Headers.Add("X-Api-Key", _settings.ApiKey);
                    client.Headers.Add("X-Branch-Id", _settings.BranchId);
                    client.Headers.Add("X-Pos-Id", _settings.PosId);
                    client.Headers.Add("X-Source-Type", "POS");
                    client.Headers.Add("X-Source-Name", XSourceName);
                    client.Headers.Add("X-Source-Version", "1");

                    // Exactly one slash joins server and path. Example: "server/" and "/payment"
                    // give "server/payment".
                    string requestUrl = _settings.Server.TrimEnd('/') + "/" + path.TrimStart('/');

                    // An empty query, as Register passes, still appends a bare "?".
                    if (query != null)
                    {
                        requestUrl += "?" + query;
                    }

                    // Null properties are left out of the JSON body.
                    string request_string = JsonConvert.SerializeObject(request,
                        new JsonSerializerSettings
                        {
                            NullValueHandling = NullValueHandling.Ignore
                        });

                    if (Log)
                    {
                        // Logs the request object as passed, not the serialized string.
                        PluginContext.Log.DebugInfo("url is " + requestUrl + " request_string ", request);
                    }

                    string responseString  = client.UploadString(requestUrl, request_string);

                    if (Log)
                    {
                        string responseStringNormLength =
	                        NormalizeLength(responseString, MaxLogLength);
                        PluginContext.Log.DebugInfo("response_string is", responseStringNormLength);
                    }

                    return responseString;
                }
            }
            catch (WebException e)
            {
                if (Log)
                {
                    PluginContext.Log.DebugError("ERROR", e);
                }
                // e.Response is null when no HTTP response arrived, and then the method returns
                // null.
                using (Stream data = e.Response?.GetResponseStream())
                {
                    if (data is object)
                    using (var reader = new StreamReader(data))
                    {
                        string text = reader.ReadToEnd();
                        if (Log)
                        {
                            PluginContext.Log.DebugError("ERROR: stream reader", text);
                        }
                        return text;
                    }
                }
                return null;
            }
            catch (Exception e)
            {
                if (Log)
                {
                    PluginContext.Log.DebugError("ERROR", e);
                }
                return null;
            }
        }

        /// <summary>
        /// Example: a 6000-character response is logged as its first 5000 characters.
        /// </summary>
        private static string NormalizeLength(string value, int maxLength)
        {
	        if (value.Length > maxLength)
                return value.Substring(0, maxLength);
	        return value;
        }

        public MemberDetailsResponse GetMemberDetails(MemberDetailsRequest request)
        {
            // The fixed query string is sent with every member-details request.
            return JsonConvert.DeserializeObject<MemberDetailsResponse>(Send(request, "/getMemberDetails", "returnAssets=active&expand=assets.redeemable"));
        }

        public BaseResponse Register(Customer customer, string quickRegistrationCode)
        {
            var request = new
            {
                customer = customer,
                quickRegistrationCode = quickRegistrationCode
            };
            // The Register response itself is not checked by HandleErrorState.
            return JsonConvert.DeserializeObject<BaseResponse>(Send(request, "/advanced/registration/quick", "") ?? "");
        }

        public PaymentResponse Payment(PaymentRequest request)
        {
            return JsonConvert.DeserializeObject<PaymentResponse>(Send(request, "/payment") ?? "");
        }

        public SubmitPurchaseResponse Submit(SubmitPurchaseRequest request)
        {
            return JsonConvert.DeserializeObject<SubmitPurchaseResponse>(Send(request, "/submitPurchase"));
        }

        public GetBenefitsResponse GetBenefits(GetBenefitsRequest request)
        {
            return JsonConvert.DeserializeObject<GetBenefitsResponse>(Send(request, "/getBenefits", "expand=discountByDiscount") ?? "");
        }

        public BaseResponse CancelPurchase(GarvoliaData data)
        {
            PluginContext.Log.StartMethod();
            // Reuses the stored submit response as the request body, or an empty one if there is
            // none. Its purchase is overwritten with the purchase from the stored submit request,
            // which changes data.response in place.
            SubmitPurchaseResponse submitData = data?.response ?? new SubmitPurchaseResponse();
            submitData.purchase = data?.request?.purchase;
            string responseString = Send(submitData, "/cancelPurchase");
            PluginContext.Log.DebugInfo("CancelPurchase request", submitData);
            BaseResponse response = JsonConvert.DeserializeObject<BaseResponse>(responseString ?? "");
            PluginContext.Log.FinishMethod();
            return response;
        }

        public BaseResponse VoidPurchase(Purchase purchase)
        {
            PluginContext.Log.StartMethod();
            // The purchase is wrapped in a VoidPurchaseRequest as its Purchase property.
            var request = new VoidPurchaseRequest() { Purchase = purchase };
            string responseString = Send(request, "/voidPurchase");
            PluginContext.Log.DebugInfo("Request", request);
            BaseResponse response = JsonConvert.DeserializeObject<BaseResponse>(responseString ?? "");
            PluginContext.Log.FinishMethod();
            return response;
        }

        public BaseResponse CancelPayment(SubmitPurchaseResponse request)
        {
            // Sends a submit response object unchanged as the request body.
            return JsonConvert.DeserializeObject<BaseResponse>(Send(request, "/cancelPayment"));
        }
    }
}
