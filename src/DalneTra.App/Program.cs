/*
 * Starts the WinUI app by hand. It prepares startup diagnostics and WinRT COM wrappers, then hands
 * the thread to Application.Start, whose callback installs a dispatcher-based synchronization
 * context and creates the App. A failure either before or inside that callback is logged as a
 * smoke-test failure or shown as fatal, depending on StartupDiagnostics.IsSmokeTest, and ends with
 * exit code 1.
 */
using System;
using System.Threading;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using DalneTra.App.Services;
using WinRT;

namespace DalneTra.App
{
    static class Program
    {
        // Hold a strong reference for the app's lifetime.
        private static App _app;

        [STAThread]
        static void Main(string[] args)
        {
            // Called outside the try, so diagnostics are ready before any Write or ShowFatal call
            // below.
            StartupDiagnostics.Initialize();
            try
            {
                ComWrappersSupport.InitializeComWrappers();
                StartupDiagnostics.Write("WinRT COM wrappers initialized");

                Application.Start(_ =>
                {
                    try
                    {
                        // Installed before App is constructed, so an await in app code resumes on
                        // this UI thread's dispatcher queue.
                        var context = new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread());
                        SynchronizationContext.SetSynchronizationContext(context);

                        _app = new App();
                        StartupDiagnostics.Write("Application object created");
                    }
                    catch (Exception ex)
                    {
                        if (StartupDiagnostics.IsSmokeTest)
                        {
                            StartupDiagnostics.Write("SMOKE_TEST_FAIL: application creation", ex);
                        }
                        else
                        {
                            StartupDiagnostics.ShowFatal("Application creation failed", ex);
                        }
                        // Ends the process at once with code 1.
                        Environment.Exit(1);
                    }
                });
            }
            catch (Exception ex)
            {
                if (StartupDiagnostics.IsSmokeTest)
                {
                    StartupDiagnostics.Write("SMOKE_TEST_FAIL: Windows App SDK startup", ex);
                }
                else
                {
                    StartupDiagnostics.ShowFatal("Windows App SDK startup failed", ex);
                }
                // Main is void, so the failure code is set here and the process exits when Main
                // returns.
                Environment.ExitCode = 1;
            }
        }
    }
}
