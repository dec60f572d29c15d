using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(Zalvotra.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zalvotra.Tests;

public static class TestApp
{
    public static string Root { get; private set; }
    public static string Temp { get; private set; }

    /// <summary>
    /// Every run gets its own registry folder, before anything reads the registry.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        Root = AppContext.BaseDirectory;
        // Walks up from the build output folder until it reaches the folder that contains the
        // stubs directory.
        while (!Directory.Exists(Path.Combine(Root, "stubs")))
        {
            Root = Path.GetDirectoryName(Root);
        }
        Temp = Directory.CreateTempSubdirectory("zalvotra-tests").FullName;
        Environment.SetEnvironmentVariable("ZALVOTRA_REGISTRY", Path.Combine(Temp, "registry"));
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>
/// The main window as the program creates it, with the server it reads at start, and UI helpers.
/// </summary>
public sealed class AppWindow : IDisposable
{
    public MainWindow Main { get; }

    public AppWindow(string api_url)
    {
        // Set before the window is constructed, because the window reads this address at start.
        Environment.SetEnvironmentVariable("ZALVOTRA_API_URL", api_url);
        Main = new MainWindow();
        Main.Show();
    }

    public T Get<T>(string name) where T : Control => Main.FindControl<T>(name);

    public bool Shown(string name) => Get<Control>(name).IsVisible;

    /// <summary>
    /// Raises the click event directly on the named button rather than simulating pointer input.
    /// </summary>
    public void Click(string name) => Get<Button>(name).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    public string Text(string name) => Get<TextBlock>(name).Text;

    /// <summary>
    /// Runs the UI thread's queue until the condition holds.
    /// </summary>
    public static void WaitFor(Func<bool> condition, int timeout_ms = 10000)
    {
        var watch = Stopwatch.StartNew();
        while (true)
        {
            // Background work is posted to the UI thread, so jobs must be run here or the
            // condition could never become true.
            Dispatcher.UIThread.RunJobs();
            if (condition())
            {
                return;
            }
            // With the default 10000 ms and 20 ms sleeps, this gives roughly 500 checks before
            // failing with "timed out".
            Assert.True(watch.ElapsedMilliseconds < timeout_ms, "timed out");
            Thread.Sleep(20);
        }
    }

    public static void Wait(int ms)
    {
        var watch = Stopwatch.StartNew();
        // The timeout is one second past the wait itself, so the elapsed-time condition is met
        // before the timeout assertion can fail.
        WaitFor(() => watch.ElapsedMilliseconds >= ms, ms + 1000);
    }

    /// <summary>
    /// The program never stops its device search (it ends with the process): the tests stop it.
    /// </summary>
    public void Dispose()
    {
        // The search runs through a private field, so it is read by reflection and stopped before
        // the window closes.
        var collection = (USB_collection)typeof(MainWindow).GetField("_usb_collection", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Main);
        collection.StopSearchingDevices();
        Main.Close();
    }
}

/// <summary>
/// stubs/base_device.py plugged in for one test; disposing it unplugs it.
/// </summary>
public sealed class BaseDevice : IDisposable
{
    private readonly Process _process;
    public ConcurrentQueue<string> Output { get; } = new ConcurrentQueue<string>();
    public string Path { get; }
    public string Flash { get; }

    public BaseDevice(params string[] options)
    {
        // Each device gets its own path in the run's temp folder, using the first 8 hex characters
        // of a new GUID.
        Path = System.IO.Path.Combine(TestApp.Temp, "base-" + Guid.NewGuid().ToString("N")[..8]);
        Flash = Path + ".flash";
        var start = new ProcessStartInfo("python3") { RedirectStandardInput = true, RedirectStandardOutput = true };
        // The script receives its device path and flash file first; the caller's options follow.
        foreach (var arg in new[] { System.IO.Path.Combine(TestApp.Root, "stubs", "base_device.py"), Path, "--flash", Flash })
        {
            start.ArgumentList.Add(arg);
        }
        foreach (var option in options)
        {
            start.ArgumentList.Add(option);
        }
        _process = Process.Start(start);
        _process.OutputDataReceived += (sender, e) => { if (e.Data != null) Output.Enqueue(e.Data); };
        _process.BeginOutputReadLine();
        // The constructor returns only once the script has created the device path, so the app can
        // find it.
        AppWindow.WaitFor(() => File.Exists(Path));
    }

    public void Send(string command)
    {
        _process.StandardInput.WriteLine(command);
        // Flushed so the script receives the command at once instead of when the buffer fills.
        _process.StandardInput.Flush();
    }

    public void Dispose()
    {
        if (!_process.HasExited)
        {
            Send("quit");
            // Asks the script to quit and waits up to five seconds; a process that has already
            // exited is left alone.
            _process.WaitForExit(5000);
        }
    }
}

/// <summary>
/// A program put first on PATH for one test, that writes down the arguments it is started with.
/// </summary>
public sealed class RecordingProgram : IDisposable
{
    /// <summary>
    /// Captured at field initialization, before the constructor prepends the new folder, so Dispose
    /// restores the earlier PATH.
    /// </summary>
    private readonly string _path = Environment.GetEnvironmentVariable("PATH");
    private readonly string _started;

    public RecordingProgram(string name)
    {
        string bin = Directory.CreateTempSubdirectory("zalvotra-bin").FullName;
        _started = Path.Combine(bin, "started");
        string program = Path.Combine(bin, name);
        // The shell script writes all its arguments to the "started" file, overwriting it on each
        // run.
        File.WriteAllText(program, "#!/bin/sh\necho \"$@\" > " + _started + "\n");
        // Mode 755: the owner can read, write and execute, everyone else can read and execute.
        File.SetUnixFileMode(program, (UnixFileMode)0b111_101_101);
        Environment.SetEnvironmentVariable("PATH", bin + ":" + _path);
    }

    /// <summary>
    /// Waits until it has been started, and gives its arguments.
    /// </summary>
    public string Arguments()
    {
        // The file counts only once it holds text; even a run with no arguments writes a newline.
        AppWindow.WaitFor(() => File.Exists(_started) && File.ReadAllText(_started).Length > 0);
        return File.ReadAllText(_started).Trim();
    }

    public void Dispose() => Environment.SetEnvironmentVariable("PATH", _path);
}

/// <summary>
/// A local web server that answers the paths it is given, 404 elsewhere.
/// </summary>
public sealed class TestServer : IDisposable
{
    private readonly HttpListener _listener = new HttpListener();
    public Dictionary<string, byte[]> Files { get; } = new Dictionary<string, byte[]>();
    public string Url { get; }

    public TestServer()
    {
        // Binding to port 0 makes the system choose a free port, which is released and then reused
        // for the HTTP listener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = "http://127.0.0.1:" + port;
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        // A background thread does not keep the test process alive after the tests finish.
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public void Add(string path, string text) => Files[path] = System.Text.Encoding.UTF8.GetBytes(text);

    private void Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = _listener.GetContext();
            }
            catch (Exception)
            {
                // GetContext throws once Dispose closes the listener, which ends this thread.
                return;
            }
            // Only the path part of the request is matched, so query strings are ignored.
            if (Files.TryGetValue(context.Request.Url.AbsolutePath, out byte[] body))
            {
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body);
            }
            else
            {
                context.Response.StatusCode = 404;
            }
            // Each response is closed so the client receives it, including 404 replies with no
            // body.
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
