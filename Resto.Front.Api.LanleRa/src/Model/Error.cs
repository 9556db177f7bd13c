/*
 * One error entry of a BaseResponse: a code string and a message text.
 */
using System;
using System.Runtime.Serialization;

namespace Resto.Front.Api.LanleRa.Model
{
	[Serializable]
	[DataContract]
	public class Error
	{
		[DataMember(EmitDefaultValue = true)]
		public string code { get; set; }

		[DataMember(EmitDefaultValue = true)]
		public string message { get; set; }
	}
}
