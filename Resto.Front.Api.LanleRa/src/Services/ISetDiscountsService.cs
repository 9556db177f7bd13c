/*
 * Declares applying discounts to an order, reporting keyed errors and success entries through out
 * parameters.
 */
using System.Collections.Generic;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.LanleRa.Services
{
    interface ISetDiscountsService
    {
        void Invoke(IOrder order, IOperationService operations, out Dictionary<string, string> errors, out List<string> success);
    }
}
