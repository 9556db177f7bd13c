using System.Collections.Specialized;
using System.Configuration;

namespace Resto.Front.Api.VelreNex.Properties
{
    /// <summary>
    ///     Настройки плагина.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private const string EmptyList = "<?xml version=\"1.0\" encoding=\"utf-16\"?><ArrayOfString xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" />";

        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting, DefaultSettingValue("")]
        public string EndPoint { get { return (string)this["EndPoint"]; } set { this["EndPoint"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string Username { get { return (string)this["Username"]; } set { this["Username"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string Password { get { return (string)this["Password"]; } set { this["Password"] = value; } }

        [UserScopedSetting, DefaultSettingValue("30")]
        public int ConnectionTimeout { get { return (int)this["ConnectionTimeout"]; } set { this["ConnectionTimeout"] = value; } }

        [UserScopedSetting, DefaultSettingValue("3")]
        public int TriedCount { get { return (int)this["TriedCount"]; } set { this["TriedCount"] = value; } }

        [UserScopedSetting, DefaultSettingValue("5")]
        public int TriedCountTimeout { get { return (int)this["TriedCountTimeout"]; } set { this["TriedCountTimeout"] = value; } }

        [UserScopedSetting, DefaultSettingValue("24")]
        public int MaxLiveTime { get { return (int)this["MaxLiveTime"]; } set { this["MaxLiveTime"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string LocationName { get { return (string)this["LocationName"]; } set { this["LocationName"] = value; } }

        [UserScopedSetting, DefaultSettingValue("Menu")]
        public string FirstLevelMenu { get { return (string)this["FirstLevelMenu"]; } set { this["FirstLevelMenu"] = value; } }

        [UserScopedSetting, DefaultSettingValue("0")]
        public long BrandId { get { return (long)this["BrandId"]; } set { this["BrandId"] = value; } }

        [UserScopedSetting, DefaultSettingValue(EmptyList)]
        public StringCollection PaymentTypes { get { return (StringCollection)this["PaymentTypes"]; } set { this["PaymentTypes"] = value; } }

        [UserScopedSetting, DefaultSettingValue(EmptyList)]
        public StringCollection OrderTypes { get { return (StringCollection)this["OrderTypes"]; } set { this["OrderTypes"] = value; } }

        [UserScopedSetting, DefaultSettingValue("Other")]
        public string PaymentTypesDefault { get { return (string)this["PaymentTypesDefault"]; } set { this["PaymentTypesDefault"] = value; } }

        [UserScopedSetting, DefaultSettingValue("InStore")]
        public string OrderTypesDefault { get { return (string)this["OrderTypesDefault"]; } set { this["OrderTypesDefault"] = value; } }
    }
}
