/*
 * Exposes the secret_key application setting as a static read-only value.
 */
namespace Resto.Front.Api.MindBoxPlugin.Helpers
{
    public static class SettingsSecretWrapper
    {
        public static string SecretKey => Properties.Settings.Default.secret_key;
    }
}
