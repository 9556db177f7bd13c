using System;
using RestSharp;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Resto.Front.Api.VelreNex
{
    public partial class ApiVoucherGetRequest : ARequest
    {
    }
}
