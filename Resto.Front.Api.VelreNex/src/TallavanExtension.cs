using System;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Resto.Front.Api.VelreNex
{
    public static class TallavanExtension
    {
        /// <summary>
        ///     Значение EnumMember элемента перечисления, иначе его имя.
        /// </summary>
        public static string GetEnumMemberValue(this Enum value)
        {
            var attribute = value.GetType().GetField(value.ToString())
                .GetCustomAttributes(typeof(EnumMemberAttribute), false).Cast<EnumMemberAttribute>().FirstOrDefault();
            return attribute?.Value ?? value.ToString();
        }

        /// <summary>
        ///     Элемент перечисления по имени или числу, иначе значение по умолчанию.
        /// </summary>
        public static T ToEnum<T>(this string value, T defaultValue)
        {
            try
            {
                return (T)Enum.Parse(typeof(T), value, true);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        public static int ToInt(this string value)
        {
            return int.TryParse(value, out var result) ? result : 0;
        }

        /// <summary>
        ///     Переформатирует JSON для лога; не JSON возвращается как есть.
        /// </summary>
        public static string PrepareJson(this string json, Formatting formatting)
        {
            try
            {
                return JToken.Parse(json).ToString(formatting);
            }
            catch (JsonException)
            {
                return json;
            }
        }
    }
}
