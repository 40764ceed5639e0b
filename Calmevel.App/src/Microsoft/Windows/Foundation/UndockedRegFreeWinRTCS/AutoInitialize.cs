namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    // global:: because inside Microsoft.Windows a plain System binds to Microsoft.Windows.System.
    using global::System;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.Runtime.CompilerServices;
    using global::System.Runtime.InteropServices;

    using WinRT;

    // Loads the Windows App Runtime for unpackaged applications as soon as the module is loaded,
    // before other code runs.

    /// <summary> Entry point to WindowsAppSDK </summary>
    internal class AutoInitialize
    {
        /// <summary>
        /// Runs when the module loads, before any WinUI type is touched, so the runtime must be
        /// found from the output folder rather than from a package install.
        /// </summary>
        [ModuleInitializer]
        internal static void AccessWindowsAppSDK()
        {
            // set the runtime base directory to the application's output directory
            Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY", AppContext.BaseDirectory);

            // Initialize the Windows App Runtime
            NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
        }
    }

    internal static class NativeMethods
    {
        /// <summary>Loads Microsoft.WindowsAppRuntime.dll from the app's folder and registers the
        /// runtime's WinRT types for this process; returns an HRESULT.</summary>
        [DllImport("Microsoft.WindowsAppRuntime.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}
