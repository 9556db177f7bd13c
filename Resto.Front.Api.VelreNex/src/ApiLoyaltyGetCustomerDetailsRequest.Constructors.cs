/*
 * Builds the GET request for a loyalty customer's details, keyed by a customerid query parameter.
 */
using System.Collections.Generic;

namespace Resto.Front.Api.VelreNex
{
    public partial class ApiLoyaltyGetCustomerDetailsRequest : ARequest
    {
        public ApiLoyaltyGetCustomerDetailsRequest()
            : base()
        {
            Method = RestSharp.Method.GET;
            EnumTallavanCommands = EnumTallavanCommands.ApiLoyaltyGetCustomerDetails;
        }

        /// <summary>
        /// Same query key as the balance request; QueryParams stays null if only the parameterless
        /// constructor runs.
        /// </summary>
        public ApiLoyaltyGetCustomerDetailsRequest(long ctcId)
            : this()
        {
            QueryParams = new Dictionary<string, string>
            {
                {"customerid", ctcId.ToString()}
            };
        }
    }
}
