using System;

namespace Resto.Front.Api.VelreNex
{
    public class ServerConnectionException : Exception
    {
        public ServerConnectionException(string message) : base(message)
        {
        }
    }
}
