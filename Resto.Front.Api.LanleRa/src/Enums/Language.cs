/*
 * Plugin languages. JSON writes each one as its EnumMember code through StringEnumConverter, not
 * as its number.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Resto.Front.Api.LanleRa.Enums
{
	[JsonConverter(typeof(StringEnumConverter))]
	internal enum Language
	{
		[EnumMember(Value = "EN")]
		English = 12346,
		[EnumMember(Value = "NL")]
		German = 12347,
		[EnumMember(Value = "FR")]
		French = 12348
	}
}
