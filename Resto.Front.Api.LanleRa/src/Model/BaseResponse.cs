/*
 * Common response shape of a status string plus a list of errors; GetBenefitsResponse inherits it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Resto.Front.Api.LanleRa.Model
{
	[Serializable]
	[DataContract]
	public class BaseResponse
	{
		[DataMember(EmitDefaultValue = true)]
		public string status { get; set; }

		[DataMember(EmitDefaultValue = true)]
		public List<Error> errors { get; set; }
	}
}
