/*
 * Makes sure a WPF Application and its dispatcher exist in the process. If none is running, it
 * starts one on a new STA thread and blocks the caller until that application's Startup event has
 * fired. Shutdown is requested asynchronously through the current application's dispatcher.
 */
using System.Threading;
using System.Windows;

namespace Resto.Front.Api.LanleRa.Services
{
    internal static class UiDispatcher
    {
        public static void InitializeUiDispatcher()
        {
            if (Application.Current != null)
            {
                return; // our Dispatcher is already started or RMS has its own Dispatcher launched 
            }

            using (var uiThreadStartedSignal = new ManualResetEvent(false))
            {
                var uiThread = new Thread
                (() =>
                    {
                        // OnExplicitShutdown keeps the application running without any windows,
                        // until shutdown is requested.
                        var app = new Application {ShutdownMode = ShutdownMode.OnExplicitShutdown};

                        StartupEventHandler startupHandler = null;

                        // The handler signals the waiting thread once and then unsubscribes
                        // itself.
                        startupHandler = delegate
                        {
                            uiThreadStartedSignal.Set();
                            app.Startup -= startupHandler;
                        };

                        app.Startup += startupHandler;
                        app.Run();
                    }
                );
                uiThread.SetApartmentState(ApartmentState.STA);
                uiThread.Start();
                // Blocks until Startup fires, so Application.Current is set when this method
                // returns.
                uiThreadStartedSignal.WaitOne();
            }
        }

        public static void ShutdownUiDispatcher()
        {
            // The dispatcher shuts down at normal priority after this call returns, without
            // waiting.
            Application.Current.Dispatcher.BeginInvokeShutdown(System.Windows.Threading.DispatcherPriority.Normal);
        }
    }
}
