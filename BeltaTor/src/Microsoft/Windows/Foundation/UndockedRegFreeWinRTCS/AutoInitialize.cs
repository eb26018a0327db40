using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Windows.Storage;
using Microsoft.Windows.ApplicationModel.DynamicDependency;
using System;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    /// <summary>
    /// The runtime's load entry point. Declared in this namespace so that the name binds here rather than to
    /// the internal NativeMethods of Microsoft.WindowsAppRuntime.Bootstrap.Net.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>Does nothing (returns S_OK): calling it makes the DllImport load the runtime's DLL.</summary>
        [DllImport("Microsoft.WindowsAppRuntime.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }

    /// <summary>
    /// Runs before any other code in the assembly, so the Windows App SDK runtime is loaded before
    /// the first WinRT type is touched.
    /// </summary>
    class AutoInitialize
    {
        [ModuleInitializer]
        internal static void AccessWindowsAppSDK()
        {
           // Must be set before the load call so the runtime is resolved from the app's own
           // folder.
           Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY", AppContext.BaseDirectory);
           // The result is ignored: the call always succeeds once the DLL has loaded.
           NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
        }
    }
}
