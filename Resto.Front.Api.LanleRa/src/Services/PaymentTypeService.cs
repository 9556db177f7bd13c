/*
 * Looks up the plugin's bonus, discount and anonymous discount payment types by the system key of
 * each payment processor. Each property looks up its type on first read and keeps the first active
 * match.
 */
using System;
using System.Linq;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.LanleRa.Extensions;
using Resto.Front.Api.LanleRa.PaymentProcessor;

namespace Resto.Front.Api.LanleRa.Services
{
    internal class PaymentTypeService : IPaymentTypeService
    {
        private IPaymentType? _bonus;
        private IPaymentType? _discount;
        private IPaymentType? _discountAnonymous;

        /// <summary>
        /// A null result is not cached, so ??= repeats the lookup on each later read until a type
        /// is found.
        /// </summary>
        public IPaymentType? Bonus => _bonus ??= GetPaymentType(GarvoliaBonusPaymentProcessor.SystemKey);
        public IPaymentType? Discount => _discount ??= GetPaymentType(GarvoliaDiscountPaymentProcessor.SystemKey);
        public IPaymentType? DiscountAnonymous => _discountAnonymous ??= GetPaymentType(GarvoliaDiscountAnonymousPaymentProcessor.SystemKey);

        /// <summary>
        /// Exceptions are logged by message only and turned into a null result.
        /// </summary>
        private static IPaymentType? GetPaymentType(string systemKey)
        {
            try
            {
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
