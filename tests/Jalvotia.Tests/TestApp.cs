/*
 * Runs the tests on the program's own App over Avalonia's headless platform. Settings, stores and
 * the file index cache live in a fresh temporary folder, set before anything reads them.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Jalvotia.Tests;

[assembly: AvaloniaTestApplication(typeof(TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Jalvotia.Tests;

public static class TestApp
{
    public static string Home { get; } = Directory.CreateTempSubdirectory("jalvotia-tests").FullName;

    [ModuleInitializer]
    internal static void UseTemporaryFolders()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
