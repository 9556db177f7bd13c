/*
 * Talks to the loyalty and gift-card web service through one RestSharp client. Reconnect builds
 * the client and its JWT authenticator, signs in, resolves the location ID, and starts a timer
 * that drains queued transactions. Every API method except DownloadImage goes through
 * DirectRequest. DirectRequest signs in again when the token is near expiry, retries failed calls,
 * and turns exceptions into a fallback response object instead of throwing. The client, the bearer
 * token on the authenticator, the expiry in TimeExperied and LocationID are the shared state.
 * Several request methods copy LocationID into their bodies before sending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using System.Threading;
using System.Windows;
using Newtonsoft.Json;
using Resto.Front.Api.VelreNex.Properties;
using Resto.Front.Api.VelreNex.Resources;
using Resto.Front.Api.VelreNex.Sql;
using Resto.Front.Api.Data.Orders;
using RestSharp;
using RestSharp.Authenticators;

namespace Resto.Front.Api.VelreNex
{
    public class TallavanUploader : IDisposable
    {
        /// <summary>
        /// Created in Reconnect with the authenticator attached. Both DirectRequest and
        /// DownloadImage send through it.
        /// </summary>
        private RestClient restClient;
        /// <summary>
        /// UTC expiry of the current access token. Login sets it and DirectRequest compares against
        /// it. It is DateTime.MinValue before the first sign-in and after Dispose, which forces a
        /// sign-in on the next request.
        /// </summary>
        private DateTime TimeExperied;
        /// <summary>
        /// Holds the bearer token that Login sets. Because it is the client's authenticator, every
        /// later request carries that token.
        /// </summary>
        private JwtAuthenticator jwtAuthenticator;

        /// <summary>
        /// Set by GetLocationId to the ID whose name matches the setting, and null when nothing
        /// matched. Refund, withdraw, reservation, basket and transaction requests copy it in.
        /// </summary>
        public string LocationID;

        private string Token;
        private string EndPoint;
        /// <summary>
        /// Fires SendToTallavanQueue every 15.48 s. It is replaced on each Reconnect and paused
        /// while a drain runs.
        /// </summary>
        private volatile Timer sendQueueTimer;
        /// <summary>
        /// Lets only one queue drain run at a time. A timer callback that finds it held skips its
        /// tick.
        /// </summary>
        private readonly object lockQueue = new object();

        public TallavanUploader()
        {
        }

        /// <summary>
        /// Rebuilds the client from the current settings, then signs in and resolves the location,
        /// returning true only when both succeed. The queue timer is restarted whatever the
        /// outcome, so queued transactions keep being retried and DirectRequest signs in again by
        /// itself when needed.
        /// </summary>
        public bool Reconnect()
        {
            // Puts exactly one slash before the {path} placeholder: a setting of "api" or "api/"
            // both become "api/{path}".
            EndPoint = Settings.Default.EndPoint +
                       (Settings.Default.EndPoint.EndsWith("/") ? "" : "/") +
                       "{path}";
            var result = false;
            this.jwtAuthenticator = null;
            this.jwtAuthenticator = new JwtAuthenticator(PluginHelpers.PluginName);
            this.restClient = null;
            this.restClient = new RestClient(EndPoint);
            this.restClient.ThrowOnAnyError = false;
            this.restClient.ThrowOnDeserializationError = false;
            this.restClient.Encoding = Encoding.UTF8;
            // ConnectionTimeout is in seconds, and the client expects milliseconds, so 30 becomes
            // 30000.
            this.restClient.Timeout = Settings.Default.ConnectionTimeout * 1000;
            this.restClient.UserAgent = PluginHelpers.PluginName;
            this.restClient.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            this.restClient.Authenticator = this.jwtAuthenticator;
            this.restClient.AddDefaultHeader("Content-Type", "application/json");
            // Login must come first, because the location lookup is a request that needs the
            // bearer token Login sets.
            if (this.Login(true))
            {
                if (this.GetLocationId())
                {
                    result = true;
                }
                else
                {
                    PluginContext.Log.Error("Connection established, but data not received.");
                }
            }
            else
            {
                PluginContext.Log.Error("Connection not established.");
            }

            if (result)
            {
                PluginContext.Operations.AddNotificationMessage(Language.TallavanUploader_Login_ConnectionEstablished,
                PluginHelpers.PluginName,
                TimeSpan.FromSeconds(20));
            }
            else
            {
                PluginContext.Operations.AddErrorMessage(Language.TallavanUploader_Login_NoConnection,
                    PluginHelpers.PluginName,
                    TimeSpan.FromSeconds(20));
            }

            // Disposing the previous timer stops repeated Reconnect calls from leaving several
            // timers draining the same queue.
            sendQueueTimer?.Dispose();
            sendQueueTimer = new Timer(SendToTallavanQueue, null, TimeSpan.FromSeconds(15.48),
                TimeSpan.FromSeconds(15.48));

            return result;
        }

        /// <summary>
        /// Sends each queued transaction through PostTransaction. An item is deleted on success, or
        /// after a failed send once it is older than MaxLiveTime hours. Younger failed items wait
        /// for the next tick.
        /// </summary>
        private void SendToTallavanQueue(object state)
        {
            // A cheap check ahead of logging and locking, so idle ticks do nothing.
            if (!PluginHelpers.QueueStorage.OperationsExist()) return;

            PluginContext.Log.Info("Uploader.SendToTallavanQueue started.");

            // TryEnter rather than Enter, so an overlapping callback skips this tick instead of
            // blocking a thread-pool thread.
            if (Monitor.TryEnter(lockQueue))
            {
                try
                {
                    // Pausing the timer stops new callbacks while a long drain, with its retries
                    // and sleeps, is running.
                    sendQueueTimer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);

                    foreach (var item in PluginHelpers.QueueStorage.GetQueue())
                    {
                        // Each queued item holds an ApiTransactionPostRequest serialized as UTF-8
                        // JSON.
                        var data = Encoding.UTF8.GetString(item.Data);
                        var request = JsonConvert.DeserializeObject<ApiTransactionPostRequest>(data);
                        if (PostTransaction(request))
                        {
                            PluginHelpers.QueueStorage.DeleteFromQueue(item);
                        }
                        else
                        {
                            // Example: with MaxLiveTime 24, an item queued at 10:00 is dropped by
                            // the first failed send at or after 10:00 the next day.
                            if (DateTime.Now >= item.DateTime.AddHours(Settings.Default.MaxLiveTime)) 
                                PluginHelpers.QueueStorage.DeleteFromQueue(item);
                        }
                    }
                }
                finally
                {
                    Monitor.Exit(lockQueue);
                    // Restarting the timer in finally resumes the schedule even when a send or
                    // deserialization throws.
                    sendQueueTimer?.Change(TimeSpan.FromSeconds(15.48), TimeSpan.FromSeconds(15.48));
                }
                PluginContext.Log.Info("Uploader.SendToTallavanQueue finished.");
            }
        }

        #region ApiCommands

        /// <summary>
        /// Stamps the resolved LocationID onto the request and returns what DirectRequest produced.
        /// The result is null only when the pre-request sign-in fails; otherwise it is a parsed or
        /// fallback response.
        /// </summary>
        internal ApiGiftCardRefundResponse GiftCardRefund(ApiGiftCardRefundRequest request)
        {
            var result = default(ApiGiftCardRefundResponse);
            request.LocationId = LocationID;

            PluginContext.Log.Debug("Uploader.GiftCardRefund :: started.");
            var response = DirectRequest<ApiGiftCardRefundRequest, ApiGiftCardRefundResponse>(request);
            if (response != null)
            {
                result = response;
            }

            PluginContext.Log.Debug("Uploader.GiftCardRefund :: finished.");

            return result;
        }

        /// <summary>
        /// Same flow as GiftCardRefund for a withdrawal: the location is stamped in and the
        /// response is returned unchanged.
        /// </summary>
        internal ApiGiftCardWithdrawResponse GiftCardWithdraw(ApiGiftCardWithdrawRequest request)
        {
            var result = default(ApiGiftCardWithdrawResponse);

            request.LocationId = LocationID;

            PluginContext.Log.Debug("Uploader.GiftCardWithdraw :: started.");

            var response = DirectRequest<ApiGiftCardWithdrawRequest, ApiGiftCardWithdrawResponse>(request);
            if (response != null)
            {
                result = response;
            }

            PluginContext.Log.Debug("Uploader.GiftCardWithdraw :: finished.");

            return result;
        }

        /// <summary>
        /// Looks up a card by number, which travels as the GiftCard query parameter, and returns
        /// the response unchanged.
        /// </summary>
        internal ApiGiftCardGetResponse GetGiftCard(string giftCardNumber)
        {
            var result = default(ApiGiftCardGetResponse);

            PluginContext.Log.Debug("Uploader.GetGiftCard :: started.");

            var response = DirectRequest<ApiGiftCardGetRequest, ApiGiftCardGetResponse>(
                new ApiGiftCardGetRequest(giftCardNumber));
            if (response != null)
            {
                result = response;
            }

            PluginContext.Log.Debug("Uploader.GetGiftCard :: finished.");

            return result;
        }

        /// <summary>
        /// Returns the point balance when getPoints is set and the cash balance otherwise. The
        /// result is 0 when no response comes back.
        /// </summary>
        public decimal GetBalance(long ctcId, bool getPoints = false)
        {
            decimal result = 0;
            PluginContext.Log.Debug("Uploader.GetBalance :: started.");

            var request = new ApiLoyaltyGetBalanceRequest(ctcId);
            var response = DirectRequest<ApiLoyaltyGetBalanceRequest, ApiLoyaltyGetBalanceResponse>(request);
            if (response != null)
            {
                if (getPoints)
                {
                    result = response.PointBalance;
                }
                else
                {
                    result = response.CashBalance;
                }
            }

            PluginContext.Log.Debug("Uploader.GetBalance :: finished.");

            return result;
        }

        /// <summary>
        /// Returns the first CtcId in the CtcIDs list. It returns 0 when the service reports
        /// failure, when the list is null or empty, or when its first entry is null.
        /// </summary>
        public long GetContactBy(EnumTallavanCommands enumTallavanCommand, string searchFieldName, string searchText)
        {
            PluginContext.Log.Debug("Uploader.GetContactBy :: started.");

            var result = 0L;

            var request = new ApiContactGetContactIDsByRequest(enumTallavanCommand, searchFieldName, searchText);
            var response = DirectRequest<ApiContactGetContactIDsByRequest, ApiContactGetContactIDsByResponse>(request);
            if (response != null)
                if (response.Response)
                    result = response.CtcIDs?.FirstOrDefault()?.CtcId ?? 0;

            PluginContext.Log.Debug("Uploader.GetContactBy :: finished.");
            return result;
        }

        /// <summary>
        /// Treats a CustomerId of 0 as "no customer" and returns null in that case, just as when no
        /// response comes back.
        /// </summary>
        public ApiLoyaltyGetCustomerDetailsResponse GetCustomerDetail(ApiLoyaltyGetCustomerDetailsRequest apiLoyaltyGetCustomerDetailsRequest)
        {
            PluginContext.Log.Debug("Uploader.GetCustomerDetail :: started.");

            var result = default(ApiLoyaltyGetCustomerDetailsResponse);

            var response = DirectRequest<ApiLoyaltyGetCustomerDetailsRequest, ApiLoyaltyGetCustomerDetailsResponse>(apiLoyaltyGetCustomerDetailsRequest);
            if (response != null)
            {
                if (response?.CustomerId != 0)
                {
                    result = response;
                }
            }

            PluginContext.Log.Debug("Uploader.GetCustomerDetail :: finished.");

            return result;
        }

        /// <summary>
        /// Runs the same lookup as GetContactBy but reads the response's single CtcID property
        /// instead of the first list entry. The result is 0 when the service reports failure.
        /// </summary>
        public long FindMemberNumber(EnumTallavanCommands enumTallavanCommand, string searchFieldName, string searchText)
        {
            PluginContext.Log.Debug("Uploader.FindMemberNumber :: started.");

            var result = 0L;

            var request = new ApiContactGetContactIDsByRequest(enumTallavanCommand, searchFieldName, searchText);
            var response = DirectRequest<ApiContactGetContactIDsByRequest, ApiContactGetContactIDsByResponse>(request);
            if (response != null)
            {
                if (response.Response)
                {
                    result = response.CtcID;
                }
            }

            PluginContext.Log.Debug("Uploader.FindMemberNumber :: finished.");

            return result;
        }

        /// <summary>
        /// Builds the reservation from the contact, amount and order, adds the location, and
        /// returns the reservation code with the Error text. The code stays null and the text empty
        /// when no response comes back.
        /// </summary>
        public (long? reservationCode, string error) PostApiLoyaltyReservePointsByAmount(long ctcId, decimal amount, IOrder order)
        {
            var result = default(long?);
            string error = string.Empty;

            var request = new ApiLoyaltyReservePointsByAmountRequest(ctcId, amount, order);
            request.LocationId = LocationID;

            var response = DirectRequest<ApiLoyaltyReservePointsByAmountRequest, ApiLoyaltyReservePointsByAmountResponse>(request);
            if (response != null)
            {
                result = response.PointsReservationCode;
                error = response?.Error.ToString() ?? string.Empty;
            }

            return (result, error);
        }

        public string DownloadImage(string url, string voucherCode)
        {
            // Images are cached in the plugin data directory under the voucher code, so an
            // existing file is returned without a request.
            string imageFile = System.IO.Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), voucherCode + ".png");
            if (System.IO.File.Exists(imageFile))
                return imageFile;

            IRestResponse response;
            using (var fs = System.IO.File.OpenWrite(imageFile))
            {
                var request = new RestRequest(url);
                // The response body is streamed straight into the open file rather than buffered
                // in memory.
                request.ResponseWriter = (responseStream) =>
                {
                    using (responseStream)
                    {
                        responseStream.CopyTo(fs);
                        PluginContext.Log.Debug("Saved to : " + imageFile);
                    }
                };
                response = restClient.Execute(request);
            }
            // A failed or timed-out download leaves no file behind, so the next call tries again.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                // The delete comes after the using block, so the write handle is already closed.
                System.IO.File.Delete(imageFile);
                return null;
            }
            return imageFile;
        }

        /// <summary>
        /// Confirms a redemption by its ID. It returns null only when the pre-request sign-in
        /// fails.
        /// </summary>
        public ApiBasketConfirmRedeemBenefitResponse BasketConfirmRedeemBenefit(string redemptionId)
        {
            PluginContext.Log.Debug("Uploader.RevertBasketBenefitRedemption :: started.");

            var result = default(ApiBasketConfirmRedeemBenefitResponse);

            var response = DirectRequest<ApiBasketConfirmRedeemBenefitRequest, ApiBasketConfirmRedeemBenefitResponse>(
               new ApiBasketConfirmRedeemBenefitRequest(redemptionId));
            if (response != null)
            {
                result = response;
            }

            PluginContext.Log.Debug("Uploader.RevertBasketBenefitRedemption :: finished.");

            return result;
        }

        /// <summary>
        /// Reverts a redemption by its ID, in the same way as BasketConfirmRedeemBenefit.
        /// </summary>
        public ApiBasketRevertBenefitRedemptionResponse RevertBasketBenefitRedemption(string redemptionId)
        {
            PluginContext.Log.Debug("Uploader.RevertBasketBenefitRedemption :: started.");

            var result = default(ApiBasketRevertBenefitRedemptionResponse);

            var response = DirectRequest<ApiBasketRevertBenefitRedemptionRequest, ApiBasketRevertBenefitRedemptionResponse>(
               new ApiBasketRevertBenefitRedemptionRequest(redemptionId));
            if (response != null)
            {
                result = response;
            }

            PluginContext.Log.Debug("Uploader.RevertBasketBenefitRedemption :: finished.");

            return result;
        }

        public ApiBasketRedeemBenefitResponse PostBasketRedeemBenefit(ApiBasketRedeemBenefitRequest redeemBenefit)
        {
            PluginContext.Log.Debug("Uploader.PostBasketRedeemBenefit :: started.");

            var result = default(ApiBasketRedeemBenefitResponse);


            // The caller must set Basket: its LocationId is overwritten here, and a null Basket
            // throws before any request is sent.
            redeemBenefit.Basket.LocationId = LocationID;

            var response = DirectRequest<ApiBasketRedeemBenefitRequest, ApiBasketRedeemBenefitResponse>(redeemBenefit);
            if (response != null)
            {
                result = response;
            }

            PluginContext.Log.Debug("Uploader.PostBasketRedeemBenefit :: finished.");

            return result;
        }

        /// <summary>
        /// Returns true only when the service reports success, and false for a missing or failed
        /// response.
        /// </summary>
        public bool PostProducts(ApiProductPostRequest apiProductPostRequest)
        {
            PluginContext.Log.Debug("Uploader.PostProducts :: started.");

            var result = false;

            var response = DirectRequest<ApiProductPostRequest, ApiProductPostResponse>(apiProductPostRequest);
            if (response != null)
            {
                if (response.Response)
                {
                    result = response.Response;
                }
            }

            PluginContext.Log.Debug("Uploader.PostProducts :: finished.");

            return result;
        }

        /// <summary>
        /// Fetches a voucher by code and returns the response unchanged.
        /// </summary>
        public ApiVoucherGetResponse VoucherGet(String voucherCode)
        {
            PluginContext.Log.Debug("Uploader.VoucherGet :: started.");

            var request = new ApiVoucherGetRequest(voucherCode);
            var result = default(ApiVoucherGetResponse);
            var response = DirectRequest<ApiVoucherGetRequest, ApiVoucherGetResponse>(request);
            if (response != null)
            {
                result = response;
            }

            PluginContext.Log.Debug("Uploader.VoucherGet :: finished.");

            return result;
        }

        /// <summary>
        /// Same success rule as PostProducts: true only when the service reports success.
        /// </summary>
        public bool PostProductGroups(ApiProductPostProductGroupRequest apiProductPostProductGroupRequest)
        {
            PluginContext.Log.Debug("Uploader.PostProductGroups :: started.");

            var result = false;

            var response = DirectRequest<ApiProductPostProductGroupRequest, ApiProductPostProductGroupResponse>(apiProductPostProductGroupRequest);
            if (response != null)
            {
                if (response.Response)
                {
                    result = response.Response;
                }
            }

            PluginContext.Log.Debug("Uploader.PostProductGroups :: finished.");

            return result;
        }

        /// <summary>
        /// Returns the group list only when the call succeeded and the list has entries. Failure
        /// and an empty list both give null, so callers cannot tell them apart.
        /// </summary>
        public List<ListProductGroup> GetProductGroups(ApiProductGetProductGroupsRequest apiProductGetProductGroupsRequest)
        {
            var response = DirectRequest<ApiProductGetProductGroupsRequest, ApiProductGetProductGroupsResponse>(apiProductGetProductGroupsRequest);
            if (response != null)
            {
                if (response.Response && response.ListProductGroup != null && response.ListProductGroup.Any())
                {
                    return response.ListProductGroup;
                }
            }

            return null;
        }



        /// <summary>
        /// Releases a points reservation by code, returns the service's Response flag, and logs any
        /// Error text.
        /// </summary>
        public bool LoyaltyCancelReservePoints(long reservationCode)
        {
            PluginContext.Log.Debug("Uploader.LoyaltyCancelReservePoints :: started.");

            var result = false;

            var request = new ApiLoyaltyCancelReservePointsRequest(reservationCode);
            var response = DirectRequest<ApiLoyaltyCancelReservePointsRequest, ApiLoyaltyCancelReservePointsResponse>(request);
            if (response != null)
            {
                result = response.Response;
                if (!string.IsNullOrEmpty(response.Error.ToString()))
                {
                    PluginContext.Log.Error("Uploader.LoyaltyCancelReservePoints :: " + response.Error);
                }
            }

            PluginContext.Log.Info("Uploader.LoyaltyCancelReservePoints :: finished.");

            return result;
        }

        /// <summary>
        /// Called directly and by the queue drain, where false keeps the item queued. This body
        /// takes LocationID converted to an integer, unlike the string used by the other requests.
        /// </summary>
        public bool PostTransaction(ApiTransactionPostRequest transactionPostRequest)
        {
            bool result = false;
            transactionPostRequest.LocationId = LocationID.ToInt();

            PluginContext.Log.Debug("Uploader.PostTransaction :: started.");
            var response = DirectRequest<ApiTransactionPostRequest, ApiTransactionPostResponse>(transactionPostRequest);
            if (response != null)
            {
                result = response.Response;
                if (!string.IsNullOrEmpty(response?.Error?.ToString()))
                {
                    PluginContext.Log.Error("Uploader.PostTransaction :: " + response.Error);
                }
            }

            PluginContext.Log.Info("Uploader.PostTransaction :: finished.");

            return result;
        }

        /// <summary>
        /// Fetches all locations and keeps the ID of the one whose name equals the LocationName
        /// setting exactly (case-sensitive). It returns false when the call fails or no name
        /// matches.
        /// </summary>
        private bool GetLocationId()
        {
            var result = false;

            PluginContext.Log.Info("Uploader.GetLocationId :: started");
            var response = DirectRequest<ApiLocationGetRequest, ApiLocationGetResponse>(new ApiLocationGetRequest());
            if (response == null) return false;
            if (!response.Response) return false;
            LocationID = response.Locations.FirstOrDefault(l => l.LocationName.Equals(Settings.Default.LocationName))?.LocationId;
            if (!string.IsNullOrEmpty(LocationID)) result = true;

            PluginContext.Log.Info("Uploader.GetLocationId :: LocationId = " + LocationID);

            return result;
        }

        /// <summary>
        /// Passes isLogin on, so DirectRequest skips its expiry check and cannot loop back into
        /// Login. Success needs no error description and a non-empty access token, which then
        /// becomes the bearer token. The expiry is stored even when the token is empty. Failures
        /// show an error message for 40 seconds.
        /// </summary>
        public bool Login(bool isLogin = true)
        {
            PluginContext.Log.Info("Login started.");
            var result = false;
            var response = DirectRequest<AccessTokenRequest, AccessTokenResponse>(new AccessTokenRequest(), isLogin);

            if (response == null)
            {
                PluginContext.Operations.AddErrorMessage(Language.TallavanUploader_Login_NoConnection,
                    PluginHelpers.FrontName,
                    TimeSpan.FromSeconds(20 * 2));
            }
            else if (!string.IsNullOrEmpty(response?.ErrorDescription))
            {
                PluginContext.Operations.AddErrorMessage(response.ErrorDescription,
                    PluginHelpers.FrontName,
                    TimeSpan.FromSeconds(20 * 2));
            }
            else
            {
                TimeExperied = response.Expires.UtcDateTime;
                if (!string.IsNullOrEmpty(response?.AccessToken ?? string.Empty))
                {
                    jwtAuthenticator.SetBearerToken(response.AccessToken);
                    result = true;
                }
            }

            PluginContext.Log.Info("Login finished.");
            return result;
        }

        /// <summary>
        /// Sends one call and deserializes the JSON body into T2. It makes up to TriedCount
        /// attempts, sleeping TriedCountTimeout seconds between them. An attempt fails only on an
        /// exception or a body that does not parse into an object. For example, with TriedCount 3,
        /// attempts 1 to 3 run and the loop stops when tried becomes 4.
        /// </summary>
        private T2 DirectRequest<T1, T2>(T1 requestBody, bool isLogin = false)
        {
            if (!isLogin)
            {
                // Signs in again once the stored expiry is less than five minutes away or
                // past.
                if (TimeExperied < DateTimeOffset.Now.AddMinutes(5).UtcDateTime)
                {
                    // If signing in again fails, the call is abandoned without sending, and
                    // reference-type callers get null.
                    if (!Login())
                    {
                        return default(T2);
                    }
                }
            }
            PluginContext.Log.Info(string.Format("Token will expire : {0}", TimeExperied.ToLocalTime()));
            var result = default(T2);
            int tried = 1;
            bool ok = false;
            // Token responses carry the access token, so their content is kept out of the debug
            // log.
            var isTokenRequest = requestBody is AccessTokenRequest;
            while (true)
            {
                PluginContext.Log.Info(string.Format("DirectRequest :: Send request to host try {0} from {1}", tried, Settings.Default.TriedCount));
                try
                {
                    var response = this.restClient.Execute(requestBody.CreateRequest());

                    // A non-OK status is only logged. An error body that still parses into T2
                    // counts as success and ends the loop.
                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        PluginContext.Log.Error($"DirectRequest :: Response status code: {response.StatusCode}.\nResponse Content:\n{response.Content}");
                    }

                    if (string.IsNullOrEmpty(response.Content))
                    {
                        PluginContext.Log.Error("DirectRequest :: Response content is null.");
                    }

                    if (!isTokenRequest)
                        PluginContext.Log.Debug(response.Content);
                    result = JsonConvert.DeserializeObject<T2>(response.Content);
                    // An empty body deserializes to null, and throwing here routes that case into
                    // the retry path.
                    if (result == null) throw new Exception("Bad response from host.");

                    if (!isTokenRequest)
                        PluginContext.Log.Debug(result);
                    ok = true;
                }
                catch (JsonException je)
                {
                    PluginContext.Log.Error("DirectRequest :: JsonException.", je);
                    // This fallback needs T2 to have a public parameterless constructor. The
                    // exception message for Error and false for Response are passed through
                    // TrySetProperty. After the last attempt, callers receive this object rather
                    // than null.
                    result = (T2)Activator.CreateInstance(typeof(T2));
                    result.TrySetProperty("Error", je.Message);
                    result.TrySetProperty("Response", false);
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error("DirectRequest :: Exception.", e);
                    result = (T2)Activator.CreateInstance(typeof(T2));
                    result.TrySetProperty("Response", false);
                    result.TrySetProperty("Error", e.Message);
                }

                if (ok) break;
                tried++;
                if (tried > Settings.Default.TriedCount) break;
                // No sleep follows the final attempt, because the loop has already broken.
                Thread.Sleep(TimeSpan.FromSeconds(Settings.Default.TriedCountTimeout));
            }

            PluginContext.Log.Info("DirectRequest :: Operation completed.");
            return result;
        }
        #endregion

        /// <summary>
        /// Clears the token expiry so any later request signs in first, and stops the queue timer.
        /// The client itself is left in place.
        /// </summary>
        public void Dispose()
        {
            this.TimeExperied = DateTime.MinValue;
            this.Token = string.Empty;
            sendQueueTimer?.Dispose();
            sendQueueTimer = null;
        }
    }
}
