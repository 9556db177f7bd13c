/*
 * Defines the POST that reverts a basket benefit redemption. The string overload chains to the
 * parameterless constructor, which sets the method and command, and then stores the RedemptionID.
 */
using Newtonsoft.Json;
using RestSharp;

namespace Resto.Front.Api.VelreNex
{
    public class ApiBasketRevertBenefitRedemptionRequest : ARequest
    {
        [JsonProperty("RedemptionID")]
        public string RedemptionID { get; set; }

        public ApiBasketRevertBenefitRedemptionRequest()
        {
            Method = Method.POST;
            this.EnumTallavanCommands = EnumTallavanCommands.ApiBasketRevertBenefitRedemption;
        }

        public ApiBasketRevertBenefitRedemptionRequest(string redemptionId):this()
        {
            RedemptionID = redemptionId;
        }
    }
}
