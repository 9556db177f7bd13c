/*
 * Starts a WPF Application on its own STA thread when the process has none, and can later shut
 * that application's dispatcher down.
 */
using System.Threading;
using System.Windows;

namespace Resto.Front.Api.LanleRa.Services
{
    static class UiDispatcher
    {
        #region Methods

        public static void InitializeUiDispatcher()
        {
            if (Application.Current != null)
                return;

            // The caller blocks until Startup fires on the new thread, so Application.Current is
            // set when this method returns; the handler removes itself after signalling.
            using (var uiThreadStartedSignal = new ManualResetEvent(false))
            {
                var uiThread = new Thread(() =>
                {
                    // OnExplicitShutdown keeps the application running with no windows open until
                    // ShutdownUiDispatcher ends it.
                    var app = new Application
                    {
                        ShutdownMode = ShutdownMode.OnExplicitShutdown
                    };

                    StartupEventHandler startupHandler = null;
                    startupHandler = (s, e) =>
                    {
                        uiThreadStartedSignal.Set();
                        app.Startup -= startupHandler;
                    };
                    app.Startup += startupHandler;

                    app.Run();
                });
                uiThread.SetApartmentState(ApartmentState.STA);
                uiThread.Start();

                uiThreadStartedSignal.WaitOne();
            }
        }

        public static void ShutdownUiDispatcher()
        {
            Application.Current.Dispatcher.BeginInvokeShutdown(System.Windows.Threading.DispatcherPriority.Normal);
        }

        #endregion

    }
}
