/*
 * Starts a WPF Application on its own STA thread when none exists, so the plugin has a UI
 * dispatcher. The caller is blocked until that application has started. Shutdown asks the current
 * application's dispatcher to stop asynchronously.
 */
using System.Threading;
using System.Windows;

#pragma warning disable SA1403 // File may only contain a single namespace
#pragma warning disable SA1600 // Elements should be documented
namespace Resto.Front.Api.LanleRa.Service
{
    internal static class UiDispatcher
    {
        public static void InitializeUiDispatcher()
        {
            // Create the UI synchronization context on a separate thread.
            if (Application.Current != null)
            {
                return;
            }

            using (var uiThreadStartedSignal = new ManualResetEvent(false))
            {
                var uiThread = new Thread(() =>
                {
                    // NB: WPF application ALWAYS should be created on UI thread
                    var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                    StartupEventHandler startupHandler = null;
                    startupHandler = (s, e) =>
                    {
                        uiThreadStartedSignal.Set();
                        // The handler detaches itself, so the signal is set only once.
                        app.Startup -= startupHandler;
                    };
                    app.Startup += startupHandler;
                    // Run blocks this thread for the application's lifetime, which is why a
                    // separate thread is used.
                    app.Run();
                });

                uiThread.SetApartmentState(ApartmentState.STA);
                uiThread.Start();

                // Waiting here means Application.Current is available when the method returns; the
                // event is disposed only after the wait completes.
                uiThreadStartedSignal.WaitOne();
            }
        }

        public static void ShutdownUiDispatcher()
        {
            Application.Current.Dispatcher.BeginInvokeShutdown(System.Windows.Threading.DispatcherPriority.Normal);
        }
    }
}
