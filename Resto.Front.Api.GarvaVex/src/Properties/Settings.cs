/*
 * Per-user settings of the loyalty plug-in, read and written by name through
 * ApplicationSettingsBase. Each value falls back to its declared default text when none is saved.
 * CloudApi reads the service URL and the authorization value from here on every request.
 */
using System;
using System.Configuration;

namespace Resto.Front.Api.GarvaVex.Properties
{
    public sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the shared instance so access to its values is synchronized across
        /// threads, and all callers go through Default.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// Base URL of the loyalty service.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string api_url
        {
            get { return (string)this["api_url"]; }
            set { this["api_url"] = value; }
        }

        /// <summary>
        /// Sent unchanged as the Authorization header of every CloudApi request; no scheme prefix
        /// is added.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string api_key
        {
            get { return (string)this["api_key"]; }
            set { this["api_key"] = value; }
        }

        /// <summary>
        /// The stored text is converted to float on load, and the default is 1.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("1")]
        public float discountRoundStep
        {
            get { return (float)this["discountRoundStep"]; }
            set { this["discountRoundStep"] = value; }
        }

        /// <summary>
        /// The default text is parsed as a TimeSpan of five seconds.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("00:00:05")]
        public TimeSpan notification_timeout
        {
            get { return (TimeSpan)this["notification_timeout"]; }
            set { this["notification_timeout"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string shop_code
        {
            get { return (string)this["shop_code"]; }
            set { this["shop_code"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string shop_name
        {
            get { return (string)this["shop_name"]; }
            set { this["shop_name"] = value; }
        }

        /// <summary>
        /// Name of the discount type that carries the service's discounts.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string discount
        {
            get { return (string)this["discount"]; }
            set { this["discount"] = value; }
        }

        /// <summary>
        /// Stored as the text False or True and parsed on load; the default is False.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool calculate_discounts_for_service_items
        {
            get { return (bool)this["calculate_discounts_for_service_items"]; }
            set { this["calculate_discounts_for_service_items"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string deviceId
        {
            get { return (string)this["deviceId"]; }
            set { this["deviceId"] = value; }
        }
    }
}
