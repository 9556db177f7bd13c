using System.Configuration;

namespace Resto.Front.Api.GazeWalletPlugin.Properties
{
    public sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// Base URL of the wallet service.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string Url
        {
            get { return (string)this["Url"]; }
            set { this["Url"] = value; }
        }

        /// <summary>
        /// PIN of the user under whom the payment screen adds the wallet payments.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("YOUR_PIN")]
        public string Pin
        {
            get { return (string)this["Pin"]; }
            set { this["Pin"] = value; }
        }
    }
}
