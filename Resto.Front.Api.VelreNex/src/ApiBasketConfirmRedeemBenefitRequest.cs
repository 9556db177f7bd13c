/*
 * Defines the POST that confirms a basket benefit redemption. The parameterless constructor sets
 * the method and command, and the string overload chains to it before storing the RedemptionID.
 */
using Newtonsoft.Json;
using RestSharp;

namespace Resto.Front.Api.VelreNex
{
    public class ApiBasketConfirmRedeemBenefitRequest : ARequest
    {
        [JsonProperty("RedemptionID")]
        public string RedemptionID { get; set; }

        public ApiBasketConfirmRedeemBenefitRequest()
        {
            Method = Method.POST;
            this.EnumTallavanCommands = EnumTallavanCommands.ApiBasketConfirmRedeemBenefit;
        }

        public ApiBasketConfirmRedeemBenefitRequest(string redemptionId):this()
        {
            RedemptionID = redemptionId;
        }
    }
}
