namespace Resto.Front.Api.VelreNex
{
    /// <summary>
    /// Has no body or query parameters. The command alone selects the location list.
    /// </summary>
    public class ApiLocationGetRequest : ARequest
    {
        public ApiLocationGetRequest()
            : base()
        {
            Method = RestSharp.Method.GET;
            EnumTallavanCommands = EnumTallavanCommands.ApiLocationGet;
        }
    }
}
