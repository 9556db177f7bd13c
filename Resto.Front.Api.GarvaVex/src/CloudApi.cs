/*
 * Sends each loyalty operation as a JSON POST and maps the answer back to a typed response. All
 * public methods go through Post, which builds the URL from the configured base and the method
 * name and takes the Authorization header from settings. Post ends in one of three outcomes: a
 * parsed success body, a parsed error body, or null when nothing usable came back. Only
 * ConfirmTicket turns that null into a response object; the other methods hand null to their
 * callers.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Resto.Front.Api.GarvaVex.Logger;
using Resto.Front.Api.GarvaVex.Properties;

namespace Resto.Front.Api.GarvaVex
{
    /// <summary>
    /// Client of the loyalty service: JSON POSTs to api_url with api_key. An error answer is read
    /// as the response with its errorCode; null means the service could not be reached.
    /// </summary>
    public static class CloudApi
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(CloudApi));

        /// <summary>
        /// The BaseResponse constraint lets an error body deserialize into the same T as a success
        /// body, so callers always read errorCode from one type.
        /// </summary>
        private static T Post<T>(string method, object request) where T : BaseResponse
        {
            using (WebClient client = new WebClient { Encoding = Encoding.UTF8 })
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                client.Headers[HttpRequestHeader.Authorization] = Settings.Default.api_key;
                try
                {
                    // TrimEnd('/') keeps exactly one slash between base and method: a base ending
                    // in "/api/" plus "purchase" gives "/api/purchase", not "/api//purchase".
                    return JsonConvert.DeserializeObject<T>(client.UploadString(Settings.Default.api_url.TrimEnd('/') + "/" + method, JsonConvert.SerializeObject(request)));
                }
                catch (WebException ex) when (ex.Response != null)
                {
                    // An HTTP error status still carries the service's JSON body, so that body is
                    // parsed as T instead of being treated as a failure.
                    using (StreamReader reader = new StreamReader(ex.Response.GetResponseStream()))
                    {
                        return JsonConvert.DeserializeObject<T>(reader.ReadToEnd());
                    }
                }
                catch (Exception ex)
                {
                    // Reached for timeouts, connection failures and a success body that does not
                    // parse as T; the failure is logged and the caller receives null.
                    _logger.SignedError($"Service is unreachable on '{method}'", ex);
                    return null;
                }
            }
        }

        public static PurchaseResponse SetPurchase(PurchaseRequest request)
        {
            return Post<PurchaseResponse>("purchase", request);
        }

        public static BaseResponse ConfirmTicket(string ticket, string orderId)
        {
            // The fallback with errorCode -1 means ConfirmTicket never returns null, so callers
            // can test errorCode directly.
            return Post<BaseResponse>("confirm", new { ticket = ticket, txid = orderId }) ?? new BaseResponse { errorCode = -1, description = "Сервис недоступен" };
        }

        public static ReturnResponse Return(ReturnRequest request)
        {
            return Post<ReturnResponse>("return", request);
        }

        public static BalanceResponse Balance(BalanceRequest request)
        {
            return Post<BalanceResponse>("balance", request);
        }

        public static RegisterResponse Register(RegisterRequest request)
        {
            return Post<RegisterResponse>("register", request);
        }
    }
}
