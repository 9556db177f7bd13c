using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api.MindBoxPlugin.Helpers
{
    public static class CredentialsHelper
    {
        // The PIN the older MindBoxPlugin.2.cs passed to AuthenticateByPin.
        private const string Pin = "12344321";

        public static ICredentials GetCredentials(IOperationService operations = null)
        {
            return (operations ?? PluginContext.Operations).AuthenticateByPin(Pin);
        }
    }
}
