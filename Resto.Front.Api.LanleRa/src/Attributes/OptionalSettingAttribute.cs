using System;
namespace Resto.Front.Api.LanleRa.Attributes
{
	/// <summary>
	/// Атрибут, позволяющий обозначить опциональные настройки (участвуют в визуализации параметров).
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	internal sealed class OptionalSettingAttribute : Attribute { }
}
