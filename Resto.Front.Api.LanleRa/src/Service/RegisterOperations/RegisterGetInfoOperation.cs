/*
 * Builds the handler that reads an order id from the JSON request and returns the stored loyalty
 * data for that order, wrapped in a JSON response.
 */
using Response;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.LanleRa.Storages;
using System;

namespace Resto.Front.Api.LanleRa.Service.RegisterOperations
{
    /// <summary>
    /// Регистрация внешней операции. Получить актуальные данные о заказе
    /// </summary>
    internal class RegisterGetInfoOperation
    {
        /// <summary>
        /// Вызов внешней операции
        /// </summary>
        /// <returns>Возвращает данные заказа</returns>
        public static Func<(string request, string clientId, int operationTimeout, Guid callerId), string> Invoke()
        {
            return (q) => 
            {
                try
                {
                    // A null or malformed request string, or a JSON null, makes this line or the
                    // member access below throw, and the catch turns that into an error response.
                    var request = JsonConvert.DeserializeObject<Model.Request>(q.request);
                    var data = Storage.GetData(request.order);
                    // If nothing is stored for the order, data comes back as whatever Storage
                    // returns for a missing order, and that value is placed in the response as is.
                    return JsonConvert.SerializeObject(new Response.Response() { data = data});
                }
                catch (Exception exception) 
                {
                    return JsonConvert.SerializeObject(new Response.Response() { error = exception.ToString() });
                }
            };
        }
    }
}
