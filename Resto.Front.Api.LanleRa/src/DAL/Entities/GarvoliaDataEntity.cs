using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Resto.Front.Api.LanleRa.DAL.Entities
{
	/// <summary>
	/// Перемычка для организации данных (чтобы извлечь это из <see cref="PluginDbContext" />).
	/// </summary>
	internal class GarvoliaDataEntity : BaseEntity<Guid>
	{
		/// <summary>
		/// This is a const, so it belongs to the type and is never a column. The attribute does not
		/// change that.
		/// </summary>
		[NotMapped]
		public const string RequestDataKeyPrefix = "requestData_";

		public bool? Processed { get; set; }

		public bool? Canceled { get; set; }

		/// <summary>
		/// Ключ пользовательских данных.
		/// </summary>
		private string RequestDataKey => $"{RequestDataKeyPrefix}{Id}";

		/// <summary>
		/// Тело запроса.
		/// </summary>
		[NotMapped]
		public string BytesData
		{
			// The body is kept in the host's custom data under "requestData_" plus Id, not in the
			// database. It stays there until RemoveBytesData is called.
			get => PluginContext.Operations.TryGetCustomData(RequestDataKey);
			set => PluginContext.Operations.AddOrUpdateCustomData(RequestDataKey, value);
		}

		public bool RemoveBytesData() => PluginContext.Operations.TryRemoveCustomData(RequestDataKey);
	}
}
