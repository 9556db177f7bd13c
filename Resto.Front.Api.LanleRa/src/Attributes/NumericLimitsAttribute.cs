using System;

namespace Resto.Front.Api.LanleRa.Attributes
{
	/// <summary>
	/// Stores an inclusive range for a numeric setting property as doubles. The code that checks it
	/// is elsewhere.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	sealed class NumericLimitsAttribute(double minValue, double maxValue) : Attribute
	{
		/// <summary>
		/// Минимальное значение.
		/// </summary>
		public readonly double MinValue = minValue;

		/// <summary>
		/// Максимальное значение.
		/// </summary>
		public readonly double MaxValue = maxValue;
	}
}
