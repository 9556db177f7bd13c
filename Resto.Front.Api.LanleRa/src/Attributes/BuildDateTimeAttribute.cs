using System;
using System.Globalization;

namespace Resto.Front.Api.LanleRa.Attributes
{
	/// <summary>
	/// Атрибут времени сборки плагина.
	/// </summary>
	[AttributeUsage(AttributeTargets.Assembly, Inherited = false, AllowMultiple = false)]
	sealed class BuildDateTimeAttribute : Attribute
	{
		private readonly string _date;

		/// <summary>
		/// Получить дату и время сборки из метаданных сборки.
		/// </summary>
		public DateTime BuildDateTime => DateTime.ParseExact(_date, "dd.MM.yyyy", new CultureInfo("ru-Ru"));

		/// <summary>
		/// The string must be in dd.MM.yyyy format. It is parsed only when BuildDateTime is read,
		/// so a bad value throws there and not in the constructor.
		/// </summary>
		public BuildDateTimeAttribute(string buildDateTime) => _date = buildDateTime;
	}
}
