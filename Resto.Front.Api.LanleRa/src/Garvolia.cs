/*
 * Posts JSON requests to endpoints under a configured server and turns the replies into typed
 * responses. Each public method hands its request to Send, which adds headers from
 * Properties.Settings, builds the URL, logs when log is set, and returns the reply text, the text
 * of an error reply, or null. The methods then deserialize that text; some turn a missing reply
 * into null, others into an exception. The static log flag and the settings are the only shared
 * state, so calls need no particular order.
 */
using Newtonsoft.Json;
using System;
using System.Net;

namespace Resto.Front.Api.LanleRa {
    public class Garvolia {
        /// <summary>
        /// Read by every call: when false, Send logs no requests, replies or exceptions.
        /// </summary>
        public static bool log { get; set; } = true;


        /// <summary>
        /// Posts request as JSON with the configured key, branch and POS headers; returns the body
        /// text, or null when no response is available. Deserializing an empty string in its place
        /// gives null; Submit, CancelPayment and GetMemberDetails still throw on it, which their
        /// callers take as the failure.
        /// </summary>
        static string Send(object request, string path, string query = null) {
            try {
                var wc = new WebClient();
                // The body is sent and read as UTF-8, as the header says.
                wc.Encoding = System.Text.Encoding.UTF8;
                wc.Headers.Add("Content-Type", "application/json;charset=UTF-8");
                // Key, branch and POS id are read from settings on each call, so a changed setting
                // applies to the next request.
                wc.Headers.Add("X-Api-Key", Properties.Settings.Default.api_key);
                wc.Headers.Add("X-Branch-Id", Properties.Settings.Default.branch_id);
                wc.Headers.Add("X-Pos-Id", Properties.Settings.Default.pos_id);
                wc.Headers.Add("X-Source-Type", "POS");
                wc.Headers.Add("X-Source-Name", "BRARATRO");
                wc.Headers.Add("X-Source-Version", "1");
                // Trimming both sides leaves exactly one slash between server and path. For
                // example, a server ending in '/' joined with '/payment' gives server +
                // "/payment".
                var url = Properties.Settings.Default.server.TrimEnd('/') + "/" + path.TrimStart('/');
                // Only a null query is skipped; an empty string, as Register passes, still appends
                // a bare '?'.
                if (query != null) {
                    url += "?" + query;
                }
                // Null properties are left out of the JSON, so unset strings, lists and objects
                // are not sent; int and DateTime fields are always written.
                var value = JsonConvert.SerializeObject(request, new JsonSerializerSettings() {
                    NullValueHandling = NullValueHandling.Ignore,
                });
                if (log) {
                    PluginContext.Log.InfoFormat("{0}\r\n{1}", url, value);
                }
                // UploadString sends the body as a POST and throws WebException on a non-success
                // status.
                var response = wc.UploadString(url, value);
                if (log) {
                    PluginContext.Log.Info(response);
                }
                return response;
            } catch (WebException exception) {
                if (log) {
                    PluginContext.Log.Error(exception.ToString());
                }
                // When the server answered with an error status, its body is returned just like a
                // success body, so callers deserialize the error reply into their usual response
                // type.
                var stream = exception.Response?.GetResponseStream() as System.IO.Stream;
                if (stream != null) {
                    var result = new System.IO.StreamReader(stream).ReadToEnd();
                    if (log) {
                        PluginContext.Log.Info(result);
                    }
                    return result;
                } else {
                    return null;
                }
            } catch (Exception exception) {
                if (log) {
                    PluginContext.Log.Error(exception.ToString());
                }
                // Any other exception, including one raised while building the request, also
                // yields null.
                return null;
            }
        }

        public static MemberDetailsResponse GetMemberDetails(MemberDetailesRequest request) {
            var response = Send(request, "/getMemberDetails", "returnAssets=all&expand=assets.redeemable");
            // A null body from Send makes DeserializeObject throw, which UpdateData takes as the
            // failure and keeps the stored members.
            return JsonConvert.DeserializeObject<MemberDetailsResponse>(response);

        }

        internal static BaseResponse Register(Customer customer, string quickRegistrationCode) {
            // The anonymous object makes customer and quickRegistrationCode the two top-level JSON
            // fields.
            var request = new {
                customer = customer,
                quickRegistrationCode = quickRegistrationCode,
            };
            // Register, Payment, GetBenefits and CancelPurchase substitute an empty string for a
            // missing reply, so they return null, and callers must check for it.
            return JsonConvert.DeserializeObject<BaseResponse>(Send(request, "/advanced/registration/quick", "") ?? "");
        }
        public static PaymentResponse Payment(PaymentRequest request) {
            var response = Send(request, "/payment");
            return JsonConvert.DeserializeObject<PaymentResponse>(response ?? "");
        }
        public static SumbitPurchaseResponse Submit(SubmitPurchaseRequest request) {
            return JsonConvert.DeserializeObject<SumbitPurchaseResponse>(Send(request, "/submitPurchase"));
        }

        public static GetBenefitsResponse GetBenefits(GetBenefitsRequest request) {
            return JsonConvert.DeserializeObject<GetBenefitsResponse>(Send(request, "/getBenefits", "expand=discountByDiscount") ?? "");
        }

        internal static BaseResponse CancelPurchase(SumbitPurchaseResponse request) {
            // The response object from Submit is sent back unchanged as the request body;
            // CancelPayment does the same.
            return JsonConvert.DeserializeObject<BaseResponse>(Send(request, "/cancelPurchase") ?? "");
        }

        internal static BaseResponse CancelPayment(SumbitPurchaseResponse request) {
            return JsonConvert.DeserializeObject<BaseResponse>(Send(request, "/cancelPayment"));
        }

        public Garvolia() {
        }
    }
}
