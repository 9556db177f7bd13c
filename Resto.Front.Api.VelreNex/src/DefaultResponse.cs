using Newtonsoft.Json;

namespace Resto.Front.Api.VelreNex
{
    /// <summary>
    /// Base of the service replies: the success flag and the error in the form each call gives it.
    /// </summary>
    public class DefaultResponse<T>
    {
        [JsonProperty("Response")]
        public bool Response { get; set; }
        [JsonProperty("Error")]
        public T Error { get; set; }
    }
}
