/*
 * Wraps the wallet service's endpoints as typed static calls that all go through Post. Post joins
 * the configured Url with the endpoint path, serializes the request to JSON and deserializes the
 * answer into the requested type. An HTTP error that carries a body becomes a plain Exception
 * holding that body, and any other failure propagates unchanged. Each calc endpoint has a pay
 * counterpart that receives the same card, sum and product list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Resto.Front.Api.GazeWalletPlugin.Properties;

namespace Resto.Front.Api.GazeWalletPlugin
{
    /// <summary>
    /// Client of the wallet service. Every call is a JSON POST; an error answer is thrown with
    /// the service's text.
    /// </summary>
    public static class GazeWallet
    {
        /// <summary>
        /// Post has no general catch. Timeouts, a WebException without a response, and JSON errors
        /// reach the caller as their own exception types.
        /// </summary>
        private static T Post<T>(string method, object request)
        {
            using (WebClient client = new WebClient { Encoding = Encoding.UTF8 })
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                try
                {
                    // TrimEnd lets Url end with or without '/', while paths such as "bonus/calc"
                    // keep their inner slash.
                    return JsonConvert.DeserializeObject<T>(client.UploadString(Settings.Default.Url.TrimEnd('/') + "/" + method, JsonConvert.SerializeObject(request)));
                }
                catch (WebException ex) when (ex.Response != null)
                {
                    using (StreamReader reader = new StreamReader(ex.Response.GetResponseStream()))
                    {
                        // Only the body text is kept as the message, and the WebException is not
                        // attached as InnerException.
                        throw new Exception(reader.ReadToEnd());
                    }
                }
            }
        }

        public static void SendMenu(MenuGroup menu)
        {
            // The answer is deserialized into object and dropped, so only an exception tells the
            // caller anything.
            Post<object>("menu", menu);
        }

        public static Client GetClient(string card_number)
        {
            // Reuses DiscountPayRequest with only card_number set; sum and products keep their
            // defaults.
            return Post<Client>("client", new DiscountPayRequest { card_number = card_number });
        }

        public static BonusCalcResponse BonusCalc(string card_number, decimal sum, List<Product> products)
        {
            return Post<BonusCalcResponse>("bonus/calc", new DiscountPayRequest { card_number = card_number, sum = sum, products = products });
        }

        public static BonusCalcResponse BonusDiscountCalc(string card_number, decimal sum, List<Product> products)
        {
            return Post<BonusCalcResponse>("bonus_discount/calc", new DiscountPayRequest { card_number = card_number, sum = sum, products = products });
        }

        public static DiscountCalcResponse DiscountCalc(string card_number, decimal sum, List<Product> products)
        {
            return Post<DiscountCalcResponse>("discount/calc", new DiscountPayRequest { card_number = card_number, sum = sum, products = products });
        }

        public static BonusPayResponse BonusPay(string card_number, decimal sum, decimal bonuses_use, List<Product> products)
        {
            // BonusPayRequest adds bonuses_use to the card, sum and products sent by the calc
            // requests.
            return Post<BonusPayResponse>("bonus/pay", new BonusPayRequest { card_number = card_number, sum = sum, bonuses_use = bonuses_use, products = products });
        }

        /// <summary>
        /// Sends the same body as BonusPay, but to the bonus_discount endpoint.
        /// </summary>
        public static BonusPayResponse BonusDiscountPay(string card_number, decimal sum, decimal bonuses_use, List<Product> products)
        {
            return Post<BonusPayResponse>("bonus_discount/pay", new BonusPayRequest { card_number = card_number, sum = sum, bonuses_use = bonuses_use, products = products });
        }

        public static DiscountPayResponse DiscountPay(string card_number, decimal sum, List<Product> products)
        {
            return Post<DiscountPayResponse>("discount/pay", new DiscountPayRequest { card_number = card_number, sum = sum, products = products });
        }
    }
}
