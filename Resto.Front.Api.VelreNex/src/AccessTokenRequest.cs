/*
 * Builds the password-grant token request: the username and password are read from the plugin
 * settings and sent as parameters, and the command marks it as the AccessToken call.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using RestSharp;

namespace Resto.Front.Api.VelreNex
{
    public class AccessTokenRequest : ARequest
    {
        public AccessTokenRequest()
        {
            this.GetOrPostParams = new Dictionary<string, string>();
            this.GetOrPostParams.Add("username", Properties.Settings.Default["Username"].ToString());
            this.GetOrPostParams.Add("password", Properties.Settings.Default["Password"].ToString());
            this.GetOrPostParams.Add("grant_type", "password");
            
            this.EnumTallavanCommands = EnumTallavanCommands.AccessToken;
            
            Method = Method.POST;
        }
    }
}
