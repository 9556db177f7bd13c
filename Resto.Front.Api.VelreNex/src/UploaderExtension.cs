/*
 * Builds outgoing HTTP requests through reflection. TrySetProperty writes a value into a public
 * writable string or List<string> property chosen by name. CreateRequest reads the HTTP method,
 * the command and three parameter dictionaries from a request object by property name. It then
 * builds a RestSharp JSON request whose "path" URL segment is the command's enum member value,
 * adds segments, query and form parameters, and attaches the whole object serialized as the body.
 * Parameter keys containing "PASSWORD" in any case are masked in the debug log.
 */
using Newtonsoft.Json;
using RestSharp;
using System.Collections.Generic;
using System.Reflection;

namespace Resto.Front.Api.VelreNex
{
    public static class UploaderExtension
    {

        /// <summary>
        /// Returns true for any public writable instance property, even when its type is neither
        /// string nor List&lt;string&gt;, and in that case nothing is written. Returns false when
        /// no such property exists.
        /// </summary>
        public static bool TrySetProperty(this object obj, string property, object value)
        {
            var prop = obj.GetType().GetProperty(property, BindingFlags.Public | BindingFlags.Instance);
            if(prop != null && prop.CanWrite)
            {
                // For a List<string> property, a new empty list is created on each call, so the
                // property ends up holding only this value. For example, Tags set with 5 becomes
                // ["5"] and loses earlier entries.
                var list = prop.PropertyType == typeof(List<string>) ? System.Activator.CreateInstance(prop.PropertyType) : null;
                if (prop.PropertyType == typeof(string))
                {
                    // The value is assigned without conversion, so reflection throws if it is a
                    // non-string object.
                    prop.SetValue(obj, value, null);
                }
                if (prop.PropertyType == typeof(List<string>))
                {
                    List<string> vs = (List<string>)list;
                    vs.Add(value.ToString());
                    prop.SetValue(obj, vs, null);
                }
                return true;
            }

            return false;
        }


        /// <summary>
        ///     Создает запрос на основе типа EnumTallavanCommands
        /// </summary>
        public static IRestRequest CreateRequest<T>(this T requestBody)
        {
            // requestBody must expose public properties named Method, EnumTallavanCommands,
            // Segments, QueryParams and GetOrPostParams. If any one is missing, reading it throws.
            PluginContext.Log.Debug("CreateRequest :: Operation started.");

            // Both values are cast directly, so the properties must hold a RestSharp Method and an
            // EnumTallavanCommands, or the cast throws.
            Method methodType = (Method)requestBody.GetType().GetProperty("Method").GetValue(requestBody, null);
            EnumTallavanCommands command = (EnumTallavanCommands)requestBody.GetType().GetProperty("EnumTallavanCommands").GetValue(requestBody, null);

            var request = new RestRequest(methodType) { RequestFormat = DataFormat.Json }
                .AddUrlSegment("path", command.GetEnumMemberValue()); // replaces matching token in request.Resource;
            request.AddHeader("Accept", "application/json");

            // Each dictionary may be null, and a null one is skipped below.
            var segments = (Dictionary<string, string>)requestBody.GetType().GetProperty("Segments").GetValue(requestBody, null);
            var queryParams = (Dictionary<string, string>)requestBody.GetType().GetProperty("QueryParams").GetValue(requestBody, null);
            var postParams = (Dictionary<string, string>)requestBody.GetType().GetProperty("GetOrPostParams").GetValue(requestBody, null);

            PluginContext.Log.Debug($"CreateRequest :: Command {command} ({command.GetEnumMemberValue()}).");
            PluginContext.Log.Debug($"CreateRequest :: Request method: {methodType}");

            if (segments != null)
            {
                foreach (var parameter in segments)
                {
                    request.AddUrlSegment(parameter.Key, parameter.Value);
                    // Keys are upper-cased before the check, so "userPassword" is logged as
                    // "******". Only the log is masked, and the request gets the real value.
                    PluginContext.Log.Debug("CreateRequest :: AddParameter (UrlSegment) " + parameter.Key + ": " +
                                (parameter.Key.ToUpper().Contains("PASSWORD") ? "******" : parameter.Value));
                }
            }

            if (queryParams != null)
            {
                foreach (var parameter in queryParams)
                {
                    // Query values are appended without URL encoding, so the caller must supply
                    // them already encoded.
                    request.AddParameter(parameter.Key, parameter.Value, ParameterType.QueryStringWithoutEncode);
                    PluginContext.Log.Debug("CreateRequest :: AddParameter (QueryString) " + parameter.Key + ": " +
                                (parameter.Key.ToUpper().Contains("PASSWORD") ? "******" : parameter.Value));
                }
            }

            if (postParams != null)
            {
                foreach (var parameter in postParams)
                {
                    request.AddParameter(parameter.Key, parameter.Value, ParameterType.GetOrPost);
                    PluginContext.Log.Debug("CreateRequest :: AddParameter (QueryString) " + parameter.Key + ": " +
                                (parameter.Key.ToUpper().Contains("PASSWORD") ? "******" : parameter.Value));
                }
            }

            //JSON Body
            var jsonString = JsonConvert.SerializeObject(requestBody, Formatting.Indented);
            // The whole requestBody is serialized, so every property the serializer includes goes
            // into the body. An object that serializes to "{}" gets no body at all.
            if (!jsonString.Equals("{}"))
            {
                request.AddParameter("application/json", jsonString, ParameterType.RequestBody);
                PluginContext.Log.Debug("CreateRequest :: AddParameter (RequestBody)\n" +
                    jsonString.PrepareJson(Formatting.Indented));
            }

            PluginContext.Log.Debug("CreateRequest :: Operation completed.");
            return request;
        }
    }
}
