using System.Runtime.CompilerServices;
using Microsoft.Windows.Storage;
using Microsoft.Windows.ApplicationModel.DynamicDependency;
using System;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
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
           NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
        }
    }
}
