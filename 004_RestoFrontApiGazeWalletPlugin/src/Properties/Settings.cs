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
    }
}
