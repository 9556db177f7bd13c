/*
 * Asks the bonus system for a card by posting the order id and an XML request to the configured
 * callback address. On a success status, it stores the returned card info in ElveZo.Data under the
 * order id, where BeforeBill later applies it.
 */
using System;
using System.Net;
using System.Text;
using Resto.Front.Api.ElveZo.Properties;

namespace Resto.Front.Api.ElveZo
{
    public static class CardClient
    {
        // запрос карты в бонусной системе, найденная карта запоминается для заказа
        public static PCard29Info LoadCard(Guid orderId, string card_number)
        {
            var request = new Rkeeper { ObjectDateTime = DateTime.Now.ToString(), CardCode = card_number };
            var data = new System.Collections.Specialized.NameValueCollection
            {
                { "ObjectID", orderId.ToString() },
                { "RequestData", ElveZo.FromObject(request) }
            };
            var answer = new WebClient().UploadValues($"{Settings.Default.callback.TrimEnd('/')}/v1/cardinfo", data);
            var response = ElveZo.ToObject<Response>(Encoding.UTF8.GetString(answer));
            // A null or unparsable answer, any status code other than "0", or a missing card all
            // return null and leave the cache unchanged.
            if (response?.Status?.Code != "0" || response.PCard29Info == null) return null;
            ElveZo.Data[orderId] = response.PCard29Info;
            return response.PCard29Info;
        }
    }
}
