namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    using global::System;
    using global::System.Runtime.InteropServices;

    internal static class NativeMethods
    {
        [DllImport("Microsoft.WindowsAppRuntime.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }

    internal class AutoInitialize
    {
        /// <summary>
        /// Module initializers run before any other code in this module, so the base directory and
        /// the runtime are in place before the first WinRT activation.
        /// </summary>
        [global::System.Runtime.CompilerServices.ModuleInitializer]
        internal static void AccessWindowsAppSDK()
        {
            // When resolving registration-free activations.
            Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY", AppContext.BaseDirectory);

            // When resolving regular WinRT activations that are not registration-free.
            NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
        }
    }
}

namespace Gui
{
    using System.Runtime.CompilerServices;
    using Microsoft.UI.Xaml;

    /// <summary>
    /// Provides application-specific behavior to supplement the default Application class.
    /// </summary>
    public partial class App : Application
    {
        private Window m_window;

        public Window Window
        {
            get { return m_window; }
        }

        /// <summary>
        /// Initializes the singleton application object.  This is the first line of authored code
        /// executed, and as such is the logical equivalent of main() or WinMain().
        /// </summary>
        public App()
        {
            Log("App::App()", ".ctor");

            this.InitializeComponent();
        }

        /// <summary>
        /// Invoked when the application is launched.
        /// </summary>
        /// <param name="args">Details about the launch request and process.</param>
        protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
        {
            Log($"{nameof(App)}::{nameof(OnLaunched)}(args)", nameof(OnLaunched));

            // The window is kept in a field so the Window property can return it after launch.
            m_window = new MainWindow();
            m_window.Activate();
        }

        /// <summary>
        /// A constructor's CallerMemberName is ".ctor", which is renamed to "Constructor" here.
        /// </summary>
        public static void Log(string logMessage, [CallerMemberName] string caller = "")
        {
            if (caller == ".ctor")
            {
                caller = "Constructor";
            }

            System.Diagnostics.Debug.WriteLine($"[{caller}] {logMessage}");
        }

    }
}
