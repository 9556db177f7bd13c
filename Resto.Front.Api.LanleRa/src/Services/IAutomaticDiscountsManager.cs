/*
 * Declares a single operation that recalculates automatic discounts for the order with the given
 * id.
 */
using System;

namespace Resto.Front.Api.LanleRa.Services
{
    interface IAutomaticDiscountsManager
    {
        void RecalculateDiscounts(Guid orderId);
    }
}
