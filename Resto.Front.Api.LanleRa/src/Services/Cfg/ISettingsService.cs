/*
 * Declares the read-only configuration the plugin reads. It covers connection values, branch and
 * device identifiers, printed and shown texts, phone-entry values, and flags for which
 * identification fields and windows appear. Every member is a getter only, so callers can read
 * settings through it but never change them.
 */
using System.Collections.Specialized;
using Resto.Front.Api.LanleRa.Attributes;

namespace Resto.Front.Api.LanleRa.Services.Cfg
{
    interface ISettingsService
    {
        /// <summary>
        /// ApiKey and Server are the only two members marked RequiredSetting, and ApiKey alone also
        /// carries Sensitive.
        /// </summary>
        [RequiredSetting]
        [Sensitive]
        string ApiKey { get; }

        string BranchId { get; }

        string PosId { get; }

        [RequiredSetting]
        string Server { get; }

        bool UseOfficeDiscount { get; }

        bool RoundSum { get; }

        bool VatIncluded { get; }

        string NameOfficeDiscount { get; }

        string DepartmentCode { get; }

        string DepartmentName { get; }

        string LoyaltyName { get; }

        string DiscountText { get; }

        string BeforeOperationText { get; }

        string RedemptionText { get; }

        string DefaultGuestText { get; }

        string DefaultCouponName { get; }

        bool PrintQrSeparately { get; }

        string AdditionalInformationForQr { get; }

        bool PrintGuestName { get; }

        bool CheckIdentification { get; }

        bool ShowViolationOfAssetsWindow { get; }

        bool ShowAppClientIdField { get; }

        bool ShowMemberIdField { get; }

        bool ShowCustomIdentifierField { get; }

        bool ShowPhoneNumber { get; }

        string PhonePattern { get; }

        string PhoneDescription { get; }

        string PhonePrefix { get; }

        string BusinessId { get; }

        /// <summary>
        /// StringCollection is a mutable type, so changes a caller makes to the returned collection
        /// are not blocked by this read-only property.
        /// </summary>
        StringCollection ExcludedOrderSources { get; }
    }
}
