/*
 * Avalonia application class: loads its XAML, creates the main window under a desktop lifetime,
 * and hooks exit plus the global exception events. On exit it logs and kills its own process.
 * Unhandled and unobserved task exceptions go only to the console; unobserved ones are marked
 * observed so they do not escalate.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Zalvotra;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow();


            // Keep track of it
            desktop.Exit += OnExit;


            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

        }
       
        base.OnFrameworkInitializationCompleted();

    }

    private void OnExit(object sender, ControlledApplicationLifetimeExitEventArgs e)
    {
        Logger.WriteLine("Exit app");
        
        // Killing the process ends it at once, skipping any further shutdown work.
        Process.GetCurrentProcess().Kill();

    }

    private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // If the thrown object is not an Exception, the cast gives null and LogException prints
        // nothing.
        LogException(e.ExceptionObject as Exception);
    }

    private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
    {
        LogException(e.Exception);
        e.SetObserved();
    }

    private void LogException(Exception ex)
    {
        if (ex != null)
        {
            Console.WriteLine(ex.ToString());
        }
    }
}
