/*
 * Holds per-user configuration through ApplicationSettingsBase, exposed as one shared instance.
 * Each property reads and writes the base indexer under its own name. When no value is stored, the
 * attribute's default string is converted to the property's type. Values written here stay in
 * memory until Save is called on the instance, which is the usual way ApplicationSettingsBase
 * persists user-scoped settings.
 */
using System;
using System.Configuration;

namespace Resto.Front.Api.MindBoxPlugin.Properties
{
    public sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized returns the same instance flagged for synchronized access, which is why the
        /// cast back to Settings succeeds; every caller shares this one object.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// Every property uses nameof itself as the indexer key, so key and property name always
        /// match. Renaming a property changes its key, and values saved under the old name are no
        /// longer read.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string server { get => (string)this[nameof(server)]; set => this[nameof(server)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string endpoint { get => (string)this[nameof(endpoint)]; set => this[nameof(endpoint)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string products_server { get => (string)this[nameof(products_server)]; set => this[nameof(products_server)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string brand { get => (string)this[nameof(brand)]; set => this[nameof(brand)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string secret_key { get => (string)this[nameof(secret_key)]; set => this[nameof(secret_key)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string product_id { get => (string)this[nameof(product_id)]; set => this[nameof(product_id)] = value; }

        /// <summary>
        /// Boolean settings get their default from the string False, which is converted to bool
        /// when no stored value exists.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool send_product_id { get => (bool)this[nameof(send_product_id)]; set => this[nameof(send_product_id)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string balance_name { get => (string)this[nameof(balance_name)]; set => this[nameof(balance_name)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string discount_type { get => (string)this[nameof(discount_type)]; set => this[nameof(discount_type)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string payment_type { get => (string)this[nameof(payment_type)]; set => this[nameof(payment_type)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool send_sms_confirm { get => (bool)this[nameof(send_sms_confirm)]; set => this[nameof(send_sms_confirm)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool disable_manual_input { get => (bool)this[nameof(disable_manual_input)]; set => this[nameof(disable_manual_input)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool send_menu { get => (bool)this[nameof(send_menu)]; set => this[nameof(send_menu)] = value; }

        /// <summary>
        /// Defaults to 0 until a port is stored.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("0")]
        public int server_port { get => (int)this[nameof(server_port)]; set => this[nameof(server_port)] = value; }

        /// <summary>
        /// The default string parses to a zero TimeSpan.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("00:00:00")]
        public TimeSpan time_sendProducts { get => (TimeSpan)this[nameof(time_sendProducts)]; set => this[nameof(time_sendProducts)] = value; }

        /// <summary>
        /// Starts at the attribute's fixed default until something writes a new DateTime here.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("2000-01-01")]
        public DateTime last_send_products { get => (DateTime)this[nameof(last_send_products)]; set => this[nameof(last_send_products)] = value; }

        /// <summary>
        /// The qualifier defaults to an empty string, while the column delimiter below defaults to
        /// a semicolon.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string send_menu_csvTextQualifier { get => (string)this[nameof(send_menu_csvTextQualifier)]; set => this[nameof(send_menu_csvTextQualifier)] = value; }

        [UserScopedSetting, DefaultSettingValue(";")]
        public string send_menu_csvColumnDelimiter { get => (string)this[nameof(send_menu_csvColumnDelimiter)]; set => this[nameof(send_menu_csvColumnDelimiter)] = value; }

        [UserScopedSetting, DefaultSettingValue("12344321")]
        public string default_pin { get => (string)this[nameof(default_pin)]; set => this[nameof(default_pin)] = value; }

        /// <summary>
        /// X and Y are double user settings that default to 0 and are stored and read like the
        /// rest.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("0")]
        public double X { get => (double)this[nameof(X)]; set => this[nameof(X)] = value; }

        [UserScopedSetting, DefaultSettingValue("0")]
        public double Y { get => (double)this[nameof(Y)]; set => this[nameof(Y)] = value; }
    }
}
