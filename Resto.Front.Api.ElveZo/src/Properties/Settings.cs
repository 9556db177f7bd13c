/*
 * Per-user settings of this plug-in, kept through ApplicationSettingsBase. Each property reads and
 * writes its value by name in the settings store. When no user value is saved, it falls back to
 * the declared default text, converted to the property's type.
 */
using System.Configuration;

namespace Resto.Front.Api.ElveZo.Properties
{
    public sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the one shared instance so that access to its values is synchronized
        /// across threads, and every caller reaches it through Default.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// The default text "8085" is converted to int on load. Every other value in this class
        /// defaults to an empty string.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("8085")]
        public int port { get => (int)this["port"]; set => this["port"] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string default_pin { get => (string)this["default_pin"]; set => this["default_pin"] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string payment_type { get => (string)this["payment_type"]; set => this["payment_type"] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string restaurant_code { get => (string)this["restaurant_code"]; set => this["restaurant_code"] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string callback { get => (string)this["callback"]; set => this["callback"] = value; }
    }
}
