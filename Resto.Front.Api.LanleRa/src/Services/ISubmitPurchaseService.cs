/*
 * Declares submitting a purchase request for an order id and cancelling an order's payment
 * bonuses.
 */
using System;
using Resto.Front.Api.LanleRa.Model;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.LanleRa.Services
{
    interface ISubmitPurchaseService
    {
        SubmitPurchaseResponse Submit(Guid orderId, SubmitPurchaseRequest request);

        void CancelPaymentBonuses(IOrder order);
    }
}
