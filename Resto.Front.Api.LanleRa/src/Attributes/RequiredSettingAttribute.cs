using System;
namespace Resto.Front.Api.LanleRa.Attributes
{
	/// <summary>
	/// Атрибут, позволяющий обозначить обязательные настройки (участвуют в визуализации параметров).
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	internal sealed class RequiredSettingAttribute : Attribute { }
}
