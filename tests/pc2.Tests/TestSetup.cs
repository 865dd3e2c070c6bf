using System.Runtime.CompilerServices;
using Xunit;

// Tests share DeviceServiceManager.Instance, AppSettings.Instance and the data folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace pc2.Tests;

internal static class TestSetup
{
    /// <summary>
    /// Points the program's data folder (ApplicationData follows XDG_CONFIG_HOME on Linux) at a
    /// temporary folder before any test touches it.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryDataFolder()
    {
        string dir = Path.Combine(Path.GetTempPath(), "pc2-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
    }

    /// <summary>Polls the condition until it holds or the timeout passes; returns its last value.</summary>
    internal static bool WaitUntil(Func<bool> condition, int timeoutMs = 5000)
    {
        DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.UtcNow >= end)
            {
                return false;
            }
            Thread.Sleep(20);
        }
        return true;
    }
}
