using System;
using RestSharp;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Resto.Front.Api.VelreNex
{
    public class ApiVoucherGetRequest : ARequest
    {
        public ApiVoucherGetRequest()
        {
            Method = Method.GET;
            this.EnumTallavanCommands = EnumTallavanCommands.VouchersGet;
        }

        /// <summary>
        /// The code is sent as the voucherCode query parameter.
        /// </summary>
        public ApiVoucherGetRequest(String voucherCode) : this()
        {
            QueryParams = new Dictionary<string, string>
                           {{"voucherCode", voucherCode}};
        }
    }
}
