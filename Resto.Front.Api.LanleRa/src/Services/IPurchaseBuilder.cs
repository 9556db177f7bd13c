/*
 * Declares building a Purchase from an order and pulling assets and deals out of a benefits
 * response, both returned as RedeemA lists.
 */
using System.Collections.Generic;
using Resto.Front.Api.LanleRa.Model;
using Resto.Front.Api.LanleRa.Services.ItemFactory;
using Resto.Front.Api.LanleRa.Services.Cfg;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Kitchen;

namespace Resto.Front.Api.LanleRa.Services
{
    interface IPurchaseBuilder
    {
        /// <summary>
        /// The response defaults to null, so a purchase can be requested without benefits.
        /// </summary>
        Purchase GetPurchase(IOrder order, GetBenefitsResponse response = null);

        List<RedeemA> GetAssets(GetBenefitsResponse benefits);

        List<RedeemA> GetDeals(GetBenefitsResponse benefits);
    }
}
