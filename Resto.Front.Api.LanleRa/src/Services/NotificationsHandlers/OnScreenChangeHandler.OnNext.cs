/*
 * Implements the screen-change part of OnScreenChangeHandler, which only records each new screen's
 * runtime type name in the debug log.
 */
using Resto.Front.Api.LanleRa.Extensions;
using Resto.Front.Api.Data.Screens;

namespace Resto.Front.Api.LanleRa.Services.NotificationsHandlers
{
    sealed partial class OnScreenChangeHandler
    {
        /// <summary>
        /// Смена экрана только пишется в журнал.
        /// </summary>
        public void OnNext(IScreen value)
        {
            // A null screen logs a null name instead of throwing, because of the null-conditional
            // access.
            PluginLog.DebugInfo(PluginContext.Log, "Screen changed", value?.GetType().Name);
        }
    }
}
