using Newtonsoft.Json;
using RestSharp;

namespace Resto.Front.Api.VelreNex
{
    /// <summary>
    /// Sets no query parameters of its own. The caller adds whatever selects the customer.
    /// </summary>
    public partial class ApiLoyaltyGetCustomerDetailsRequest : ARequest
    {
    }
}
