/*
 * GET request whose command is chosen by the caller, with exactly one query pair built from the
 * arguments. For example, field "a" and text "b" send a=b.
 */
namespace Resto.Front.Api.VelreNex
{
    public class ApiContactGetContactIDsByRequest : ARequest
    {
        public ApiContactGetContactIDsByRequest(EnumTallavanCommands enumTallavanCommands, string searchFieldName, string searchText)
        {
            Method = RestSharp.Method.GET;
            this.EnumTallavanCommands = enumTallavanCommands;
            QueryParams = new System.Collections.Generic.Dictionary<string, string>()
            {
                {searchFieldName, searchText}
            };
        }
    }
}
