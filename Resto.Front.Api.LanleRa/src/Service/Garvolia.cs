/*
 * Sends JSON requests to a REST service set in the application settings and turns the replies into
 * response objects. Each public or internal call builds a body, passes it to Send with an endpoint
 * path and an optional query, and deserializes the text that comes back. Send adds fixed
 * identifying headers and logs when the static log flag is set. On failure it returns the server's
 * error body or null. Calls share no state beyond that flag and the settings.
 */
using System;
using System.IO;
using System.Net;
using Newtonsoft.Json;
using Resto.Front.Api.LanleRa.Extensions;
using Resto.Front.Api.LanleRa.Model;

namespace Resto.Front.Api.LanleRa.Service
{
    public class Garvolia
    {
        /// <summary>
        /// This flag is static and shared by every call; when it is false, Send writes no request,
        /// response or error logs.
        /// </summary>
        public static bool log { get; set; } = true;
        /// <summary>
        /// This caps only the logged response text; the string that Send returns is never cut.
        /// </summary>
        private const int MaxLogLength = 5000;

        /// <summary>
        /// Returns the body on success, the server's error body on an HTTP error, and null when no
        /// response exists. Deserializing an empty string in its place gives null; Submit,
        /// CancelPayment and GetMemberDetails still throw on it, which their callers take as the
        /// failure.
        /// </summary>
        private static string Send(object request, string path, string query = null)
        {
            PluginContext.Log.StartMethod();
            try
            {
                WebClient client = new WebClient();
                // The body is sent and read as UTF-8, as the header says.
                client.Encoding = System.Text.Encoding.UTF8;
                client.Headers.Add("Content-Type", "application/json;charset=UTF-8");
                client.Headers.Add("X-Api-Key", Properties.Settings.Default.api_key);
                client.Headers.Add("X-Branch-Id", Properties.Settings.Default.branch_id);
                client.Headers.Add("X-Pos-Id", Properties.Settings.Default.pos_id);
                client.Headers.Add("X-Source-Type", "POS");
                client.Headers.Add("X-Source-Name", "BRARATRO");
                client.Headers.Add("X-Source-Version", "1");
                // Slashes are trimmed on both sides and joined with exactly one slash, so "base/"
                // plus "/payment" gives "base/payment".
                var url = Properties.Settings.Default.server.TrimEnd('/') + "/" + path.TrimStart('/');
                // A null query adds nothing, but an empty query, as Register passes, still appends
                // a bare "?".
                if (query != null)
                {
                    url += "?" + query;
                }

                // Null properties are left out of the body instead of being sent as JSON null.
                var request_string = JsonConvert.SerializeObject(request, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                });
                if (log)
                {
                    // This logs the request object itself, not request_string.
                    PluginContext.Log.DebugInfo($"url is {url} request_string ", request);
                }

                // UploadString sends a POST and throws WebException on a non-success status, which
                // the handler below turns into the error body.
                string response_string = client.UploadString(url, request_string);
                if (log)
                {
                    var resp_log = NormalizeLength(response_string, MaxLogLength);
                    PluginContext.Log.DebugInfo("response_string is", resp_log);
                }

                return response_string;
            }
            catch (WebException e)
            {
                if (log)
                {
                    PluginContext.Log.DebugError("ERROR", e);
                }

                // e.Response is null when no reply arrived.
                var stream = e.Response?.GetResponseStream();
                if (stream != null)
                {
                    var err_txt = new StreamReader(stream).ReadToEnd();
                    if (log)
                    {
                        PluginContext.Log.DebugError("ERROR: stream reader", err_txt);
                    }
                    return err_txt;
                }

                // A timeout or DNS failure has no response, so callers get null.
                return null;
            }
            catch (Exception e)
            {
                // Any other failure, such as an exception while serializing the request, also
                // returns null.
                if (log)
                {
                    PluginContext.Log.DebugError("ERROR", e);
                }

                return null;
            }
        }

        private static string NormalizeLength(string value, int maxLength)
        {
            // A 12000-character response is cut to its first 5000 characters; shorter values pass
            // through unchanged.
            if (value.Length > maxLength)
            {
                return value.Substring(0, maxLength);
            }

            return value;
        }

        public static MemberDetailsResponse GetMemberDetails(MemberDetailesRequest request)
        {
            // The query has no leading "?", because Send adds it.
            return JsonConvert.DeserializeObject<MemberDetailsResponse>(Send(request, "/getMemberDetails", "returnAssets=active&expand=assets.redeemable"));
        }

        internal static BaseResponse Register(Customer customer, string quickRegistrationCode)
        {
            // The anonymous object serializes to a body with customer and registrationCode
            // properties; a null code is dropped because nulls are ignored.
            return JsonConvert.DeserializeObject<BaseResponse>(Send(new
            {
                customer = customer,
                registrationCode = quickRegistrationCode
            }, "/advanced/registration/quick", "") ?? "");
        }

        public static PaymentResponse Payment(PaymentRequest request)
        {
            return JsonConvert.DeserializeObject<PaymentResponse>(Send(request, "/payment") ?? "");
        }

        public static SumbitPurchaseResponse Submit(SubmitPurchaseRequest request)
        {
            return JsonConvert.DeserializeObject<SumbitPurchaseResponse>(Send(request, "/submitPurchase"));
        }

        public static GetBenefitsResponse GetBenefits(GetBenefitsRequest request)
        {
            return JsonConvert.DeserializeObject<GetBenefitsResponse>(Send(request, "/getBenefits", "expand=discountByDiscount") ?? "");
        }

        internal static BaseResponse CancelPurchase(GarvoliaData data)
        {
            PluginContext.Log.StartMethod();
            // The stored submit response becomes the request body, with purchase taken from the
            // original submit request. With null data, both objects are empty and purchase is
            // null, so it is omitted from the JSON.
            var request = data?.response ?? new SumbitPurchaseResponse();
            request.purchase = data?.request?.purchase;
            var response_string = Send(request, "/cancelPurchase");
            // The request is logged after sending, and this log is not gated by the log flag.
            PluginContext.Log.DebugInfo("CancelPurchase request", request);
            var response = JsonConvert.DeserializeObject<BaseResponse>(response_string ?? "");
            PluginContext.Log.FinishMethod();
            return response;
        }

        internal static BaseResponse VoidPurchase(Purchase purchase)
        {
            PluginContext.Log.StartMethod();
            // The purchase is wrapped in a VoidPurchaseRequest rather than sent on its own.
            var request = new VoidPurchaseRequest { Purchase = purchase };
            var response_string = Send(request, "/voidPurchase");
            PluginContext.Log.DebugInfo("Request", request);
            var response = JsonConvert.DeserializeObject<BaseResponse>(response_string ?? "");
            PluginContext.Log.FinishMethod();
            return response;
        }

        internal static BaseResponse CancelPayment(SumbitPurchaseResponse request)
        {
            // A submit response is sent back unchanged as the request body.
            return JsonConvert.DeserializeObject<BaseResponse>(Send(request, "/cancelPayment"));
        }
    }
}
