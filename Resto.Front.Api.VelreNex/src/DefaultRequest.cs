/*
 * Bare ARequest: method and command keep their defaults and all three dictionaries stay null.
 */
namespace Resto.Front.Api.VelreNex
{
    public class DefaultRequest : ARequest
    {
        public DefaultRequest() : base()
        {
        }
    }
}
