using System;
using System.Linq;
using Resto.Front.Api.LanleRa.Enums;

namespace Resto.Front.Api.LanleRa.Extensions
{
	/// <summary>
	/// Методы расширения для <see cref="Enum" />.
	/// </summary>
	static class EnumExtension
	{
		/// <summary>
		/// Получение языка для plugin-а.
		/// </summary>
		/// <param name="value">Значение из настроек</param>
		/// <returns>Системное имя или "EN".</returns>
		public static string GetLanguageEnumMemberValue(this string value) => Enum.TryParse<Language>(value, out var language) ? language.GetEnumMemberValue() : Language.English.GetEnumMemberValue();

		/// <summary>
		/// Получение значение атрибута "EnumMember".
		/// </summary>
		/// <param name="value">Перечисление.</param>
		/// <returns>Значение атрибута или имя элемента.</returns>
		public static string GetEnumMemberValue(this Enum value)
			=> value.GetType().GetMember(value.ToString()).FirstOrDefault()?.GetCustomAttributes(typeof(System.Runtime.Serialization.EnumMemberAttribute), false).FirstOrDefault() is System.Runtime.Serialization.EnumMemberAttribute attribute ? attribute.Value : value.ToString();
		/// <summary>
		/// Получение числового значения текущего элемента.
		/// </summary>
		/// <param name="value">Перечисление.</param>
		/// <returns>Числовое значение.</returns>
		public static string GetEnumValue(this Language value) => ((int)value).ToString();
	}
}
