/*
 * Builds the POST body for taking an amount off a gift card. The parameterless constructor fixes
 * the HTTP method and command, and the three-argument one chains to it with this() before filling
 * card, amount, order reference, time and action flags. The ARequest members are JsonIgnore, so
 * only the properties declared here form the body.
 */
using System;
using Newtonsoft.Json;

namespace Resto.Front.Api.VelreNex
{
    public class ApiGiftCardWithdrawRequest : ARequest
    {
        [JsonProperty("GiftCard")]
        public string GiftCard { get; set; }
        /// <summary>
        /// Sum of Withdrawal From Card
        /// </summary>
        [JsonProperty("Amount")]
        public decimal Amount { get; set; }
        /// <summary>
        /// braratro OrderID
        /// </summary>
        [JsonProperty("ExternalID")]
        public string ExternalId { get; set; }
        /// <summary>
        /// Neither constructor sets LocationId, so it is written as null unless the caller assigns
        /// it.
        /// </summary>
        [JsonProperty("LocationID")]
        public string LocationId { get; set; }
        [JsonProperty("Date")]
        public DateTimeOffset Date { get; set; }
        [JsonProperty("Actions")]
        public Actions Actions { get; set; }

        public ApiGiftCardWithdrawRequest() : base()
        {
            Method = RestSharp.Method.POST;
            EnumTallavanCommands = EnumTallavanCommands.ApiGiftCardWithdraw;
        }
        public ApiGiftCardWithdrawRequest(System.Guid orderId, string giftCard, decimal sum)
            : this()
        {
            // Guid.ToString() gives the 36-character hyphenated form of the order ID.
            ExternalId = orderId.ToString();
            GiftCard = giftCard;
            Amount = sum;
            // Local time with its UTC offset, taken when the object is built rather than when it
            // is sent.
            Date = DateTimeOffset.Now;
            Actions = new Actions
            {
                CreateInAtreemo = true,
                CreateInEagleEye = true,
                FeedInjection = true
            };
        }
    }

    public class Actions
    {
        [JsonProperty("CreateInAtreemo")]
        public bool CreateInAtreemo { get; set; }
        [JsonProperty("CreateInEagleEye")]
        public bool CreateInEagleEye { get; set; }
        [JsonProperty("FeedInjection")]
        public bool FeedInjection { get; set; }
    }
}
