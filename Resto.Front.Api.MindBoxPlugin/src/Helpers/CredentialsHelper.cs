/*
 * Returns the current credentials from the given operation service, or from
 * PluginContext.Operations when none is passed.
 */
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api.MindBoxPlugin.Helpers
{
    public static class CredentialsHelper
    {
        public static ICredentials GetCredentials(IOperationService operations = null)
        {
            return (operations ?? PluginContext.Operations).GetCredentials();
        }
    }
}
