/*
 * POST body for a gift card refund. The three-argument constructor uses the order's Guid string as
 * ExternalID and stamps Date with the current local time and offset. LocationID stays unset until
 * TallavanUploader.GiftCardRefund copies in the resolved location.
 */
using System;
using Newtonsoft.Json;
using RestSharp;

namespace Resto.Front.Api.VelreNex
{
    public class ApiGiftCardRefundRequest : ARequest
    {
        [JsonProperty("GiftCard")]
        public string GiftCard { get; set; }

        [JsonProperty("Amount")]
        public decimal Amount { get; set; }

        [JsonProperty("ExternalID")]
        public string ExternalId { get; set; }

        [JsonProperty("LocationID")]
        public string LocationId { get; set; }

        [JsonProperty("Date")]
        public DateTimeOffset Date { get; set; }

        public ApiGiftCardRefundRequest()
        {
            Method = Method.POST;
            this.EnumTallavanCommands = EnumTallavanCommands.ApiGiftCardRefund;
        }

        public ApiGiftCardRefundRequest(Guid orderId, string giftCard, decimal sum)
          :this()
        {
            ExternalId = orderId.ToString();
            GiftCard = giftCard;
            Amount = sum;
            Date = DateTimeOffset.Now;
        }
    }
}
