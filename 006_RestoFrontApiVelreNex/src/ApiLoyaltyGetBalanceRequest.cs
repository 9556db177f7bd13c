using System;
using System.Collections.Generic;
using RestSharp;

namespace Resto.Front.Api.VelreNex
{
    public class ApiLoyaltyGetBalanceRequest : ARequest
    {
        public ApiLoyaltyGetBalanceRequest()
        {
            Method = Method.GET;
            this.EnumTallavanCommands = EnumTallavanCommands.ApiLoyaltyGetBalance;
        }

        /// <summary>
        /// The contact ID is sent as the CtcID query parameter.
        /// </summary>
        public ApiLoyaltyGetBalanceRequest(long ctcId):this()
        {
            QueryParams = new Dictionary<string, string>
                {{"CtcID", Convert.ToString(ctcId)}};
        }
    }
}
