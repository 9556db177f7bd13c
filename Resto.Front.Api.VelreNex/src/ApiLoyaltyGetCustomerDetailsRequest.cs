using Newtonsoft.Json;
using RestSharp;

namespace Resto.Front.Api.VelreNex
{
    public partial class ApiLoyaltyGetCustomerDetailsRequest : ARequest
    {
    }
}
