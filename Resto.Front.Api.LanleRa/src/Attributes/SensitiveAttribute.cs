using System;

namespace Resto.Front.Api.LanleRa.Attributes
{
	/// <summary>
	/// Атрибут, позволяющий обозначить чувствительные параметры (участвуют в визуализации параметров).
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	internal sealed class SensitiveAttribute : Attribute { }
}
