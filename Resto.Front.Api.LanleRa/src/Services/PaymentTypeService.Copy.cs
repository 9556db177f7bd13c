/*
 * Looks up three payment types by system key on the first use of each property and caches the ones
 * found in fields. A failed lookup is logged and yields null.
 */
using System;
using System.Linq;

using Resto.Front.Api.Data.Payments;

namespace Resto.Front.Api.LanleRa.Services
{
    internal class PaymentTypeService : IPaymentTypeService
    {
        private IPaymentType _bonus;
        private IPaymentType _discount;
        private IPaymentType _discountAnonymous;


        /// <summary>
        /// Only a non-null result is cached, so a missing type is looked up again on every access.
        /// </summary>
        public IPaymentType Bonus => _bonus ?? (_bonus = GetPaymentType(@"Garvolia Bonus"));
        public IPaymentType Discount => _discount ?? (_discount = GetPaymentType(@"Garvolia Discount"));
        public IPaymentType DiscountAnonymous => _discountAnonymous ?? (_discountAnonymous = GetPaymentType(@"Garvolia Discount Anonymous"));

        private static IPaymentType GetPaymentType(string systemKey)
        {
            try
            {
                // Takes the first active payment type with that key, or null when there is none.
                return PluginContext.Operations.GetActivePaymentTypes(systemKey).FirstOrDefault();
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.Message);
                return null;
            }
        }
    }
}
