namespace Resto.Front.Api.VelreNex
{
    /// <summary>
    /// Has no body or query parameters. The command alone selects the location list.
    /// </summary>
    public partial class ApiLocationGetRequest : ARequest
    {
    }
}
