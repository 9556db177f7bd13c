/*
 * Exposes the plugin's configuration as read-only properties, each reading the matching entry of
 * Settings.Default on every access, so nothing is cached and later changes to that settings object
 * show up on the next read. The constructor runs Validate over the new instance and throws if the
 * configuration is rejected. Three static members sit beside the instance properties and are
 * reachable without constructing the service.
 */
using System;
using System.Collections.Specialized;
using Resto.Front.Api.LanleRa.Properties;

namespace Resto.Front.Api.LanleRa.Services.Cfg
{
    internal class SettingsService : ISettingsService
    {
        /// <summary>
        /// Fixed numeric module identifier, kept as a compile-time constant.
        /// </summary>
        internal const int ModuleId = 21040718;
        /// <summary>
        /// Static and read live from settings, so it works even when no SettingsService instance
        /// has been built.
        /// </summary>
        internal static string DefaultPin => Settings.Default.pin;

        /// <summary>
        /// Seven days, held as a TimeSpan.
        /// </summary>
        internal static readonly TimeSpan TrialPeriod = TimeSpan.FromDays(7);

        /// <summary>
        /// Every property below is a pass-through with no fallback, so an empty or null settings
        /// entry reaches callers unchanged.
        /// </summary>
        public string ApiKey => Settings.Default.api_key;
        public string BranchId => Settings.Default.branch_id;
        public string PosId => Settings.Default.pos_id;
        public string Server => Settings.Default.server;
        public bool UseOfficeDiscount => Settings.Default.UseOfficeDiscount;
        public bool RoundSum => Settings.Default.round_sum;
        public bool VatIncluded => Settings.Default.VatIncluded;
        public string NameOfficeDiscount => Settings.Default.NameOfficeDiscount;
        public string DepartmentCode => Settings.Default.department_code;
        public string DepartmentName => Settings.Default.department_name;
        public string LoyaltyName => Settings.Default.loyalty_name;
        public string DiscountText => Settings.Default.discount_text;
        public string BeforeOperationText => Settings.Default.before_operation_text;
        public string RedemptionText => Settings.Default.redepmption_text;
        public string DefaultGuestText => Settings.Default.default_guest_text;
        public string DefaultCouponName => Settings.Default.default_coupon_name;
        public bool PrintQrSeparately => Settings.Default.PrintQRseparately;
        public string AdditionalInformationForQr => Settings.Default.additionalInformationForQR;
        public bool PrintGuestName => Settings.Default.print_guest_name;
        public bool CheckIdentification => Settings.Default.check_identification;
        public bool ShowViolationOfAssetsWindow => Settings.Default.show_violation_of_assets_window;
        public bool ShowAppClientIdField => Settings.Default.showAppClientIdFIeld;
        public bool ShowMemberIdField => Settings.Default.showMemberIdField;
        public bool ShowCustomIdentifierField => Settings.Default.showCustomIdentifierField;
        public bool ShowPhoneNumber => Settings.Default.showPhoneNumber;
        public string PhonePattern => Settings.Default.phone_pattern;
        public string PhoneDescription => Settings.Default.phone_description;
        public string PhonePrefix => Settings.Default.phone_prefix;
        /// <summary>
        /// Returns the settings collection itself, so callers see the same StringCollection the
        /// settings object holds.
        /// </summary>
        public StringCollection ExcludedOrderSources => Settings.Default.excluded_order_sources;
        public string BusinessId => Settings.Default.BusinessId;

        public SettingsService()
        {
            // Validate receives this instance and reads the properties above.
            var validator = new Validate(this);
            // The check runs inside the constructor, so no SettingsService exists whose
            // configuration Validate rejected; the failure surfaces wherever the service is first
            // constructed.
            if (!validator.IsValidConfig(out var message))
            {
                // The validator's message is put into the exception text so the rejected setting
                // can be seen at startup.
                throw new Exception($"Invalid configuration: {message}");
            }
        }
    }
}
