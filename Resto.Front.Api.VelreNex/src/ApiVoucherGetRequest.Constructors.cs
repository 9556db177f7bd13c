/*
 * Builds the GET request that looks up a voucher, passing the code as the vouchercode query
 * parameter.
 */
using System.Collections.Generic;

namespace Resto.Front.Api.VelreNex
{
    public partial class ApiVoucherGetRequest : ARequest
    {
        public ApiVoucherGetRequest() : base()
        {
            Method = RestSharp.Method.GET;
            EnumTallavanCommands = EnumTallavanCommands.ApiVoucherGet;
        }

        public ApiVoucherGetRequest(string voucherCode)
            : this()
        {
            // The code is stored as given; a null voucherCode becomes a null dictionary value, not
            // an error here.
            QueryParams = new Dictionary<string, string>
            {
                {"vouchercode", voucherCode}
            };
        }
    }
}
