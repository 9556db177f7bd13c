/*
 * Per-user settings of the loyalty plug-in. Each one-line property reads and writes its value by
 * name through ApplicationSettingsBase. When no user value is stored, it falls back to the
 * declared default text, converted to the property's type. The values fall into connection
 * identifiers, boolean switches defaulting to False or True, display texts with English defaults,
 * phone input strings, a PIN and a list of order sources.
 */
using System.Collections.Specialized;
using System.Configuration;

namespace Resto.Front.Api.LanleRa.Properties
{
    /// <summary>
    /// Настройки плагина.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the single shared instance so access to its values is synchronized
        /// across threads, and every reader goes through Default.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());
        /// <summary>
        /// This value and the three connection strings after it default to empty strings and stay
        /// empty until configured.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")] public string api_key { get => (string)this["api_key"]; set => this["api_key"] = value; }
        [UserScopedSetting, DefaultSettingValue("")] public string branch_id { get => (string)this["branch_id"]; set => this["branch_id"] = value; }
        [UserScopedSetting, DefaultSettingValue("")] public string pos_id { get => (string)this["pos_id"]; set => this["pos_id"] = value; }
        [UserScopedSetting, DefaultSettingValue("")] public string server { get => (string)this["server"]; set => this["server"] = value; }
        /// <summary>
        /// Booleans are stored as the text False or True and parsed on load. Most switches here
        /// default to False.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")] public bool UseOfficeDiscount { get => (bool)this["UseOfficeDiscount"]; set => this["UseOfficeDiscount"] = value; }
        [UserScopedSetting, DefaultSettingValue("False")] public bool round_sum { get => (bool)this["round_sum"]; set => this["round_sum"] = value; }
        /// <summary>
        /// Unlike the switches around it, VatIncluded starts as True.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("True")] public bool VatIncluded { get => (bool)this["VatIncluded"]; set => this["VatIncluded"] = value; }
        [UserScopedSetting, DefaultSettingValue("")] public string NameOfficeDiscount { get => (string)this["NameOfficeDiscount"]; set => this["NameOfficeDiscount"] = value; }
        [UserScopedSetting, DefaultSettingValue("")] public string department_code { get => (string)this["department_code"]; set => this["department_code"] = value; }
        [UserScopedSetting, DefaultSettingValue("")] public string department_name { get => (string)this["department_name"]; set => this["department_name"] = value; }
        /// <summary>
        /// From here to default_coupon_name, each text defaults to a fixed English word or phrase,
        /// used whenever no user value is saved.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("Garvolia")] public string loyalty_name { get => (string)this["loyalty_name"]; set => this["loyalty_name"] = value; }
        [UserScopedSetting, DefaultSettingValue("Discount")] public string discount_text { get => (string)this["discount_text"]; set => this["discount_text"] = value; }
        [UserScopedSetting, DefaultSettingValue("Balance before operation")] public string before_operation_text { get => (string)this["before_operation_text"]; set => this["before_operation_text"] = value; }
        [UserScopedSetting, DefaultSettingValue("Redemption")] public string redepmption_text { get => (string)this["redepmption_text"]; set => this["redepmption_text"] = value; }
        [UserScopedSetting, DefaultSettingValue("Guest")] public string default_guest_text { get => (string)this["default_guest_text"]; set => this["default_guest_text"] = value; }
        [UserScopedSetting, DefaultSettingValue("Coupon")] public string default_coupon_name { get => (string)this["default_coupon_name"]; set => this["default_coupon_name"] = value; }
        /// <summary>
        /// This switch and the next three boolean switches default to False, with an empty string
        /// between them.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")] public bool PrintQRseparately { get => (bool)this["PrintQRseparately"]; set => this["PrintQRseparately"] = value; }
        [UserScopedSetting, DefaultSettingValue("")] public string additionalInformationForQR { get => (string)this["additionalInformationForQR"]; set => this["additionalInformationForQR"] = value; }
        [UserScopedSetting, DefaultSettingValue("False")] public bool print_guest_name { get => (bool)this["print_guest_name"]; set => this["print_guest_name"] = value; }
        [UserScopedSetting, DefaultSettingValue("False")] public bool check_identification { get => (bool)this["check_identification"]; set => this["check_identification"] = value; }
        [UserScopedSetting, DefaultSettingValue("False")] public bool show_violation_of_assets_window { get => (bool)this["show_violation_of_assets_window"]; set => this["show_violation_of_assets_window"] = value; }
        /// <summary>
        /// These four field switches start as True, unlike most other switches in this class.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("True")] public bool showAppClientIdFIeld { get => (bool)this["showAppClientIdFIeld"]; set => this["showAppClientIdFIeld"] = value; }
        [UserScopedSetting, DefaultSettingValue("True")] public bool showMemberIdField { get => (bool)this["showMemberIdField"]; set => this["showMemberIdField"] = value; }
        [UserScopedSetting, DefaultSettingValue("True")] public bool showCustomIdentifierField { get => (bool)this["showCustomIdentifierField"]; set => this["showCustomIdentifierField"] = value; }
        [UserScopedSetting, DefaultSettingValue("True")] public bool showPhoneNumber { get => (bool)this["showPhoneNumber"]; set => this["showPhoneNumber"] = value; }
        /// <summary>
        /// The three phone strings default to empty.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")] public string phone_pattern { get => (string)this["phone_pattern"]; set => this["phone_pattern"] = value; }
        [UserScopedSetting, DefaultSettingValue("")] public string phone_description { get => (string)this["phone_description"]; set => this["phone_description"] = value; }
        [UserScopedSetting, DefaultSettingValue("")] public string phone_prefix { get => (string)this["phone_prefix"]; set => this["phone_prefix"] = value; }
        [UserScopedSetting, DefaultSettingValue("")] public string BusinessId { get => (string)this["BusinessId"]; set => this["BusinessId"] = value; }
        /// <summary>
        /// Unlike the empty connection strings, the PIN has a non-empty default, and it is kept as
        /// text.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("12344321")] public string pin { get => (string)this["pin"]; set => this["pin"] = value; }
        /// <summary>
        /// The default is a serialized empty string array, so the collection loads as empty rather
        /// than null, and callers can enumerate it without a null check.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("<?xml version=\"1.0\" encoding=\"utf-16\"?><ArrayOfString xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" />")]
        public StringCollection excluded_order_sources { get => (StringCollection)this["excluded_order_sources"]; set => this["excluded_order_sources"] = value; }
    }
}
