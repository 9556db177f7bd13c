/*
 * GET request for one gift card. The number overload sends the card number as the GiftCard query
 * parameter, while the parameterless form sets no query parameters.
 */
using System.Collections.Generic;
using RestSharp;

namespace Resto.Front.Api.VelreNex
{
    public class ApiGiftCardGetRequest : ARequest
    {
        public ApiGiftCardGetRequest()
        {
            Method = Method.GET;
            this.EnumTallavanCommands = EnumTallavanCommands.ApiGiftCardGet;
        }

        public ApiGiftCardGetRequest(string giftCardNumber):this()
        {
            QueryParams = new Dictionary<string, string>
                {{"GiftCard", giftCardNumber}};
        }
    }
}
