using System;
using Newtonsoft.Json;
using Resto.Front.Api.LanleRa.DAL.Entities;
using Resto.Front.Api.LanleRa.Model;

namespace Resto.Front.Api.LanleRa.Extensions
{
	/// <summary>
	/// Методы расширения для <see cref="GarvoliaDataEntity" />.
	/// </summary>
	static class GarvoliaDataEntityExtension
	{
		/// <summary>
		/// Десериализация.
		/// </summary>
		/// <param name="data">Сущность.</param>
		/// <returns>Экземпляр данных.</returns>
		/// <exception cref="Exception">Крайне маловероятно.</exception>
		public static GarvoliaData AsGarvoliaData(this GarvoliaDataEntity data) => data.BytesData is null ? null : JsonConvert.DeserializeObject<GarvoliaData>(data.BytesData);

		/// <summary>
		/// Сериализация.
		/// </summary>
		/// <param name="data">Экземпляр данных.</param>
		/// <returns>Строка.</returns>
		public static string AsString(this GarvoliaData data) => JsonConvert.SerializeObject(data);
	}
}
