/*
 * Checks that every required setting has a value. Reflection lists the properties declared on the
 * ISettingsService interface and keeps those marked with RequiredSettingAttribute. Each one is
 * read from the held instance, and it counts as missing when its text is null, empty or
 * whitespace.
 */
using System.Linq;
using Resto.Front.Api.LanleRa.Attributes;

namespace Resto.Front.Api.LanleRa.Services.Cfg
{
    /// <summary>
    /// Проверка настроек: все свойства с <see cref="RequiredSettingAttribute" /> должны быть заданы.
    /// </summary>
    internal class Validate
    {
        private readonly ISettingsService _settings;

        public Validate(ISettingsService settings) => _settings = settings;

        public bool IsValidConfig(out string message)
        {
            // Properties are read through the interface type, so properties declared only on the
            // concrete settings class are never checked.
            var missing = typeof(ISettingsService).GetProperties()
                .Where(p => p.IsDefined(typeof(RequiredSettingAttribute), false))
                .Where(p => string.IsNullOrWhiteSpace(p.GetValue(_settings)?.ToString()))
                .Select(p => p.Name)
                .ToList();
            // Example: if required properties A and B are blank, the message is "required settings
            // are not set: A, B" and the method returns false. With none missing, the message is
            // null and the result is true.
            message = missing.Count == 0 ? null : $"required settings are not set: {string.Join(", ", missing)}";
            return missing.Count == 0;
        }
    }
}
