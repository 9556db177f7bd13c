/*
 * Wraps Mindbox HTTP operations as static calls. Each wrapper builds or takes a request object for
 * one named operation, hands it to Send, and turns the JSON reply into a typed response. Send
 * builds the URL from the configured server and endpoint, posts the JSON with integration and
 * secret-key headers, and logs the URL, request and response. It reports failures through its out
 * error string instead of throwing, and every wrapper returns null whenever that string is
 * non-empty. The customer methods copy the shared PointId into pointOfContact, while SendMenu
 * posts CSV to a separate server and only logs the outcome.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.MindBoxPlugin.Helpers;
using System;
using System.IO;
using System.Net;
using System.Text;
using Resto.Front.Api.MindBoxPlugin.Logger;
using Resto.Front.Api.MindBoxPlugin.Properties;

namespace Resto.Front.Api.MindBoxPlugin
{
    public static class MindBox
    {
        /// <summary>
        /// Copied into pointOfContact by every request this class builds itself. While it is null
        /// the field is left out of the JSON, because Send drops null values.
        /// </summary>
        public static string PointId { get; set; }

        /// <summary>
        /// Log entries are tagged with the caller name passed alongside, either "Send" or
        /// "SendMenu".
        /// </summary>
        private static readonly PluginLogger _logger = new PluginLogger("MindBox");

        /// <summary>
        /// Identifies the customer by mobile phone alone. All other Customer fields stay null and
        /// are left out of the serialized body.
        /// </summary>
        public static CustomerResponse CheckCustomer(string phone, out string error)
        {
            var answer = Send("operation=Offline.CheckCustomer", new CustomerRequest
            {
                customer = new Customer
                {
                    mobilePhone = phone
                },
                pointOfContact = PointId
            }, out error);

            if (!string.IsNullOrEmpty(error))
                return null;
            return JsonConvert.DeserializeObject<CustomerResponse>(answer);
        }

        /// <summary>
        /// Uses the same operation name as CheckCustomer. Only the identifying field differs: the
        /// card number nested under discountCard.ids.number instead of mobilePhone.
        /// </summary>
        public static CustomerResponse CheckCustomerCard(string card, out string error)
        {
            var answer = Send("operation=Offline.CheckCustomer", new CustomerRequest
            {
                customer = new Customer
                {
                    discountCard = new DiscountCard
                    {
                        ids = new Ids
                        {
                            number = card
                        }
                    }
                },
                pointOfContact = PointId
            }, out error);

            if (!string.IsNullOrEmpty(error))
                return null;
            return JsonConvert.DeserializeObject<CustomerResponse>(answer);
        }

        public static CustomerResponse RegisterCustomer(string phone, out string error)
        {
            var answer = Send("operation=Offline.RegisterCustomer", new CustomerRequest
            {
                customer = new Customer
                {
                    mobilePhone = phone
                },
                pointOfContact = PointId
            }, out error);
            if (!string.IsNullOrEmpty(error))
                return null;
            return JsonConvert.DeserializeObject<CustomerResponse>(answer);
        }

        public static CustomerResponse ResendMobilePhoneConfirmationCode(string phone, out string error)
        {
            var answer = Send("operation=Offline.ResendMobilePhoneConfirmationCode", new CustomerRequest
            {
                customer = new Customer
                {
                    mobilePhone = phone
                },
                pointOfContact = PointId
            }, out error);
            if (!string.IsNullOrEmpty(error))
                return null;
            return JsonConvert.DeserializeObject<CustomerResponse>(answer);
        }

        /// <summary>
        /// The number argument is sent as smsConfirmation.code, next to the phone it confirms.
        /// </summary>
        public static SmsConfirmResponse ConfirmPhone(string phone, string number, out string error)
        {
            var answer = Send("operation=Offline.ConfirmMobilePhone", new SmsConfirmRequest
            {
                customer = new Customer
                {
                    mobilePhone = phone
                },
                smsConfirmation = new SmsConfirmation
                {
                    code = number
                },
                pointOfContact = PointId
            }, out error);
            if (!string.IsNullOrEmpty(error))
                return null;
            return JsonConvert.DeserializeObject<SmsConfirmResponse>(answer);
        }

        /// <summary>
        /// Copies only mindboxId, birthDate, firstName and lastName into a new Customer, so no
        /// other field of the passed object is sent. customer.ids is read before Send is entered,
        /// so a null ids throws here rather than coming back as error.
        /// </summary>
        internal static CustomerResponse EditCustomer(Customer customer, out string error)
        {
            var answer = Send("operation=Offline.EditCustomer", new CustomerRequest
            {
                customer = new Customer
                {
                    ids = new Ids
                    {
                        mindboxId = customer.ids.mindboxId
                    },
                    birthDate = customer.birthDate,
                    firstName = customer.firstName,
                    lastName = customer.lastName
                },
                pointOfContact = PointId
            }, out error);
            if (!string.IsNullOrEmpty(error))
                return null;
            return JsonConvert.DeserializeObject<CustomerResponse>(answer);
        }

        public static CustomerResponse SendMobilePhoneAuthorizationCode(string phone, out string error)
        {
            var answer = Send("operation=Offline.SendMobilePhoneAuthorizationCode", new CustomerRequest
            {
                customer = new Customer
                {
                    mobilePhone = phone
                },
                pointOfContact = PointId
            }, out error);

            if (!string.IsNullOrEmpty(error))
                return null;
            return JsonConvert.DeserializeObject<CustomerResponse>(answer);
        }

        /// <summary>
        /// Unlike ConfirmPhone, the code travels at request level in authentificationCode, not
        /// inside customer. The reply is read only as BaseResponse.
        /// </summary>
        public static BaseResponse CheckMobilePhoneAuthorizationCode(string phone, string number, out string error)
        {
            var answer = Send("operation=Offline.CheckMobilePhoneAuthorizationCode", new CustomerRequest
            {
                customer = new Customer
                {
                    mobilePhone = phone
                },
                authentificationCode = number,
                pointOfContact = PointId
            }, out error);

            if (!string.IsNullOrEmpty(error))
                return null;
            return JsonConvert.DeserializeObject<BaseResponse>(answer);
        }

        /// <summary>
        /// Goes through the EditCustomer operation, sending the literal "%CLEAR%" as mobilePhone
        /// for the customer with the given mindboxId.
        /// </summary>
        public static CustomerResponse ClearMobilePhone(string id, out string error)
        {
            var answer = Send("operation=Offline.EditCustomer", new CustomerRequest
            {
                customer = new Customer
                {
                    ids = new Ids
                    {
                        mindboxId = id
                    },
                    mobilePhone = "%CLEAR%"
                },
                pointOfContact = PointId
            }, out error);
            if (!string.IsNullOrEmpty(error))
                return null;
            return JsonConvert.DeserializeObject<CustomerResponse>(answer);
        }

        /// <summary>
        /// The preorder and order wrappers send the caller's request unchanged, so the caller must
        /// fill pointOfContact; PointId is not applied here.
        /// </summary>
        public static PrechequeResponse AuthorizedPreorder(PrechequeRequest request, out string error)
        {
            var answer = Send("operation=Offline.AuthorizedPreorder", request, out error);
            if (!string.IsNullOrEmpty(error))
                return null;
            return JsonConvert.DeserializeObject<PrechequeResponse>(answer);
        }

        public static PrechequeResponse UnauthorizedPreorder(PrechequeRequest request, out string error)
        {
            var answer = Send("operation=Offline.UnauthorizedPreorder", request, out error);
            if (!string.IsNullOrEmpty(error))
                return null;
            return JsonConvert.DeserializeObject<PrechequeResponse>(answer);
        }

        public static PrechequeResponse AnonymousPreorder(PrechequeRequest request, out string error)
        {
            var answer = Send("operation=Offline.AnonymousPreorder", request, out error);
            if (!string.IsNullOrEmpty(error))
                return null;
            return JsonConvert.DeserializeObject<PrechequeResponse>(answer);
        }

        /// <summary>
        /// transaction_id is concatenated into the query string as is, without encoding. For
        /// example, "t1" yields "...operation=Offline.CreateAuthorizedOrder&amp;transactionId=t1".
        /// </summary>
        public static PrechequeResponse CreateAuthorizedOrder(PrechequeRequest request, string transaction_id, out string error)
        {
            var answer = Send("operation=Offline.CreateAuthorizedOrder&transactionId=" + transaction_id, request, out error);
            if (!string.IsNullOrEmpty(error))
                return null;
            return JsonConvert.DeserializeObject<PrechequeResponse>(answer);
        }

        public static PrechequeResponse CreateAnonymousOrder(PrechequeRequest request, string transaction_id, out string error)
        {
            var answer = Send("operation=Offline.CreateAnonymousOrder&transactionId=" + transaction_id, request, out error);
            if (!string.IsNullOrEmpty(error))
                return null;
            return JsonConvert.DeserializeObject<PrechequeResponse>(answer);
        }

        public static PrechequeResponse CreateUnauthorizedOrder(PrechequeRequest request, string transaction_id, out string error)
        {
            var answer = Send("operation=Offline.CreateUnauthorizedOrder&transactionId=" + transaction_id, request, out error);
            if (!string.IsNullOrEmpty(error))
                return null;
            return JsonConvert.DeserializeObject<PrechequeResponse>(answer);
        }

        public static PrechequeResponse Return(PrechequeRequest request, out string error)
        {
            var answer = Send("operation=Offline.Return", request, out error);
            if (!string.IsNullOrEmpty(error))
                return null;
            return JsonConvert.DeserializeObject<PrechequeResponse>(answer);
        }

        /// <summary>
        /// The status change reply is read with the same PrechequeResponse type as the order
        /// operations.
        /// </summary>
        public static PrechequeResponse ChangeState(ChangeStatusRequest request, out string error)
        {
            var answer = Send("operation=Offline.ChangeStatus", request, out error);
            if (!string.IsNullOrEmpty(error))
                return null;
            return JsonConvert.DeserializeObject<PrechequeResponse>(answer);
        }

        /// <summary>
        /// Returns the raw response body and sets error to null on success. On failure it returns
        /// null and puts a non-empty message in error.
        /// </summary>
        private static string Send(string path, object request, out string error)
        {
            try
            {
                WebClient web = new WebClient();
                web.Encoding = Encoding.UTF8;
                // These header strings use the "name: value" form, which WebHeaderCollection.Add
                // splits into a header name and value.
                web.Headers.Add("Mindbox-Integration: Braratro");
                web.Headers.Add("Mindbox-Integration-Version: 1.0");
                web.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                // The secret key is placed in double quotes inside the Authorization value on
                // every call.
                web.Headers.Add(HttpRequestHeader.Authorization, $"Mindbox secretKey=\"{SettingsSecretWrapper.SecretKey}\"");
                // With NullValueHandling.Ignore, unset properties are left out of the JSON instead
                // of being sent as explicit nulls.
                var json = JsonConvert.SerializeObject(request, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                // Any trailing '?' is trimmed from the server setting before the query is
                // appended. For example, server "S?", endpoint "E" and path
                // "operation=Offline.Return" give "S?endpointId=E&operation=Offline.Return".
                var url = Settings.Default.server.TrimEnd('?') + "?endpointId=" + Settings.Default.endpoint + "&" + path;

                _logger.Info("URL: " + url, "Send");
                _logger.Info("Request: " + json, "Send");

                // UploadString posts the body and throws WebException when the request fails or
                // the server answers with an error status.
                var result = web.UploadString(url, json);

                _logger.Info("Response: " + result, "Send");

                // Wrappers test error with IsNullOrEmpty, so clearing it here is what marks the
                // call as successful.
                error = null;
                return result;
            }
            catch (WebException ex)
            {
                _logger.Error("Error on send request", ex, "Send");

                // ex.Response is null when no HTTP response arrived, for example on a connection
                // failure. In that case the branch below falls back to the exception text.
                var response = ex.Response?.GetResponseStream();
                if (response != null)
                {
                    error = new StreamReader(response).ReadToEnd();
                    _logger.Error("Error response: " + error, null, "Send");
                    // A JSON error body is reduced to its "error" property. If that property is
                    // missing, the whole body is kept. A non-JSON body is passed through as it is.
                    // An empty body or an empty "error" leaves the exception text as the message.
                    if (error.StartsWith("{"))
                        try { error = JObject.Parse(error).GetValue("error")?.ToString() ?? error; } catch (JsonReaderException) { }
                    if (string.IsNullOrEmpty(error))
                        error = ex.Message;
                    return null;
                }
                // No response body exists, so the exception message becomes the error. This keeps
                // error non-empty, so callers still see a failure.
                error = ex.Message;
                return null;
            }
            catch (Exception e)
            {
                // Any other failure, such as an exception while building the request or the URL,
                // is reported in the same way, through the exception message.
                _logger.Error("Error on send request", e, "Send");

                error = e.Message;
                return null;
            }
        }

        /// <summary>
        /// Sends the order request under the SaveOfflineOrder operation; the reply is read only as
        /// BaseResponse.
        /// </summary>
        internal static BaseResponse Offline(PrechequeRequest request, out string error)
        {
            var answer = Send("operation=Offline.SaveOfflineOrder", request, out error);
            if (!string.IsNullOrEmpty(error))
                return null;
            return JsonConvert.DeserializeObject<BaseResponse>(answer);
        }

        internal static BaseResponse SendProduct(SendProductRequest request, out string error)
        {
            var answer = Send("operation=Offline.SendProductCatalog", request, out error);
            if (!string.IsNullOrEmpty(error))
                return null;
            return JsonConvert.DeserializeObject<BaseResponse>(answer);
        }

        /// <summary>
        /// Returns nothing and reports no error. A failed upload is only written to the log, so the
        /// caller cannot tell it from a successful one.
        /// </summary>
        internal static void SendMenu(string csv)
        {
            try
            {
                WebClient web = new WebClient();
                web.Encoding = Encoding.UTF8;
                web.Headers.Add("Mindbox-Integration: Braratro");
                web.Headers.Add("Mindbox-Integration-Version: 1.0");
                // The body is declared as UTF-8 CSV, matching the UTF8 encoding set on the client.
                web.Headers.Add(HttpRequestHeader.ContentType, "text/csv; charset=utf-8");
                web.Encoding = Encoding.UTF8;
                web.Headers.Add(HttpRequestHeader.Authorization, $"Mindbox secretKey=\"{SettingsSecretWrapper.SecretKey}\"");
                // The text qualifier and column delimiter parameters are appended only when their
                // settings are not blank. A new Guid is used as transactionId on every call, so
                // each upload carries a distinct transaction id.
                var url = Settings.Default.products_server.TrimEnd('?') + "?endpointId=" + Settings.Default.endpoint +
                          "&operation=ImportProducts&csvCodePage=65001" +
                          (string.IsNullOrWhiteSpace(Settings.Default.send_menu_csvTextQualifier)
                              ? ""
                              : "&csvTextQualifier=" + Settings.Default.send_menu_csvTextQualifier) +
                          (string.IsNullOrWhiteSpace(Settings.Default.send_menu_csvColumnDelimiter)
                              ? ""
                              : "&csvColumnDelimiter=" + Settings.Default.send_menu_csvColumnDelimiter) +
                          $"&externalSystem={Settings.Default.product_id}&brand={Settings.Default.brand}&transactionId={Guid.NewGuid()}";

                _logger.Info("URL: " + url, "SendMenu");

                var result = web.UploadString(url, csv);

                _logger.Info("Response: " + result, "SendMenu");
            }
            catch (WebException ex)
            {
                _logger.Error("Error on send menu", ex, "SendMenu");

                // The error body is read only so it can be logged; nothing from it is returned.
                var response = ex.Response?.GetResponseStream();
                if (response != null)
                {
                    var error = new StreamReader(response).ReadToEnd();
                    _logger.Error("Error response: " + error, null, "SendMenu");
                }          
            }
            catch (Exception e)
            {
                _logger.Error("Error on send menu", e, "SendMenu");
            }
        }
    }
}
