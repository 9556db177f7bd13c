using System;
using System.Collections.Generic;
using RestSharp;

namespace Resto.Front.Api.VelreNex
{
    public partial class ApiLoyaltyGetBalanceRequest : ARequest
    {
    }
}
