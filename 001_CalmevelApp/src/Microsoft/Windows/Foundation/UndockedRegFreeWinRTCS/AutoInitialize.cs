namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.CompilerServices;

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
}
