using Avalonia;
using System;

namespace Zalvotra;

class Program
{
    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
    // yet and stuff might break.
    [STAThread]
    public static void Main(string[] args)
    {
        // Initialiser l'événement ProcessExit
        AppDomain.CurrentDomain.ProcessExit += OnProcessExit;


        BuildAvaloniaApp()
        .StartWithClassicDesktopLifetime(args);

    }

    /// <summary>
    /// Runs when the runtime shuts down, logging the process exit code.
    /// </summary>
    private static void OnProcessExit(object? sender, EventArgs e)
    {
        Logger.WriteLine("Application process exit : " + Environment.ExitCode);
    }


    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
