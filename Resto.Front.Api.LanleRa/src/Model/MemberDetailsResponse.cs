/*
 * Extends the shared BaseResponse with the membership record it returns.
 */
using System.Runtime.Serialization;

namespace Resto.Front.Api.LanleRa.Model
{
    public class MemberDetailsResponse : BaseResponse
    {
        [DataMember(EmitDefaultValue = true)]
        public Membership membership { get; set; }
    }
}
