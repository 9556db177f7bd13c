/*
 * Builds the GET request for a customer's loyalty balance, sent as a customerid query parameter.
 */
using System.Collections.Generic;

namespace Resto.Front.Api.VelreNex
{
    public partial class ApiLoyaltyGetBalanceRequest : ARequest
    {
        public ApiLoyaltyGetBalanceRequest()
            : base()
        {
            Method = RestSharp.Method.GET;
            EnumTallavanCommands = EnumTallavanCommands.ApiLoyaltyGetBalance;
        }

        /// <summary>
        /// Only this constructor creates QueryParams; the parameterless one leaves it null. The ID
        /// goes through ToString, so 1234 becomes "1234".
        /// </summary>
        public ApiLoyaltyGetBalanceRequest(long clientId)
            : this()
        {
            QueryParams = new Dictionary<string, string>
            {
                {"customerid", clientId.ToString()}
            };
        }
    }
}
