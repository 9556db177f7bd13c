/*
 * Generic base entity whose Id of type TKey is the key.
 */
using System.ComponentModel.DataAnnotations;

namespace Resto.Front.Api.LanleRa.DAL.Entities
{
	internal class BaseEntity<TKey>
	{
		[Key]
		public TKey Id { get; set; }
	}
}
