using System.Collections.Generic;
using Newtonsoft.Json;
using RestSharp;

namespace Resto.Front.Api.VelreNex
{
    /// <summary>
    /// Base of all requests. The properties here only drive how the request is sent and never
    /// appear in the JSON body.
    /// </summary>
    public abstract class ARequest
    {
        /// <summary>
        /// Get, Post, etc.
        /// [JsonIgnore]
        /// </summary>
        [JsonIgnore]
        public Method Method { get; protected set; }

        /// <summary>
        /// Enum methods
        /// [JsonIgnore]
        /// </summary>
        [JsonIgnore]
        public EnumTallavanCommands EnumTallavanCommands { get; protected set; }

        /// <summary>
        /// Command query params(key/value): ?q
        /// [JsonIgnore]
        /// </summary>
        [JsonIgnore]
        public Dictionary<string, string> QueryParams { get; protected set; }

        /// <summary>
        /// Get or post values
        /// [JsonIgnore]
        /// </summary>
        [JsonIgnore]
        public Dictionary<string, string> GetOrPostParams { get; protected set; }

        /// <summary>
        /// Command request addintion params(static key with url full command property) /api/svc/{q}
        /// [JsonIgnore]
        /// </summary>
        [JsonIgnore]
        public Dictionary<string, string> Segments { get; protected set; }
    }
}
