/*
 * Declares a store of GarvoliaData records keyed by order Guid. Whole records can be added, read
 * and removed. Separate setters update single parts: processed and canceled flags, redeem codes,
 * benefits, payments, and the request and response.
 */
using System;
using System.Collections.Generic;
using Resto.Front.Api.LanleRa.Model;

namespace Resto.Front.Api.LanleRa.Storages
{
    interface IStorageService
    {
        void AddOrUpdateData(GarvoliaData item);

        void AddDefaultData(Guid orderId);

        void UpdateMembershipData(Guid orderId);

        void UpdateMembershipDataByPhone(Guid orderId, string phoneNumber);

        void RemoveData(Guid orderId);

        GarvoliaData GetData(Guid orderId);

        /// <summary>
        /// This overload returns a list rather than one record, and its optional processed filter
        /// defaults to null.
        /// </summary>
        List<GarvoliaData> GetData(bool? processed = null);

        void RemoveAllData();

        void SetProcessed(Guid id, bool processed);

        void AddRedeem(Guid id, List<string> codes, List<string> giftCodes);

        void SetBenefits(Guid id, GetBenefitsResponse response, bool clearCodes = false);

        void AddPayment(Guid id, List<PaymentResponse> response);

        void SetPayment(Guid id, List<PaymentResponse> response);

        void SetResponse(Guid id, SubmitPurchaseResponse response);

        void SetCanceled(Guid id, bool canceled);

        void SetRequest(Guid id, SubmitPurchaseRequest request);
    }
}
