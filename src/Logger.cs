/*
 * Static logger that timestamps messages, prints them to the console and appends them to logs.txt
 * in a Zalvotra\Logs folder under local application data. _linebegin records whether output sits
 * at the start of a line: Write continues the current line and adds a timestamp only at a line
 * start, while WriteLine and WriteLine_Red always open a new line and leave the state at a line
 * start. The file path is set lazily; until Init has run, appends are posted to the UI dispatcher,
 * where the folder and file are created before writing. Static flags switch console, red and file
 * output.
 */
using Avalonia.Threading;
using System;
using System.Diagnostics;
using System.IO;

public class Logger
{
    public Logger()
    {
    }

    private static void Init()
    {
        // The path is joined with backslashes.
        string folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Zalvotra\\Logs";
        if (!Directory.Exists(folder))
        {
            Directory.CreateDirectory(folder);
        }

        _path_logfile = folder + "\\logs.txt";
        if (!File.Exists(_path_logfile))
        {
            File.Create(_path_logfile).Dispose();
        }
    }

    public static void Write(string str)
    {
        if (PRINT_CLASSIC == false)
        {
            return;
        }

        // Write("a"), Write("b"), WriteLine("c") leaves "\n[t] a" + "b" + "\n[t] c" in the file,
        // with [t] the timestamp.
        if (_linebegin)
        {
            str = Time() + " " + str;
            AppendLogFile("\n" + str);
        }
        else
        {
            AppendLogFile(str);
        }

        Console.Write(str);
        _linebegin = false;
    }

    public static void WriteLine(string str, bool stacktrace = false)
    {
        if (PRINT_CLASSIC == false)
        {
            return;
        }

        str = Time() + " " + str;
        if (stacktrace)
        {
            string trace = new StackTrace().ToString();
            str = str + "\n" + trace;
        }

        // After a Write left the line open, the console gets a newline first so this entry starts
        // its own line.
        if (_linebegin == false)
        {
            Console.WriteLine("\n" + str);
        }
        else
        {
            Console.WriteLine(str);
        }

        AppendLogFile("\n" + str);
        _linebegin = true;
    }

    public static void WriteLine_Red(string str, bool stacktrace = false)
    {
        // Returns at once while PRINT_RED is false.
        if (PRINT_RED == false)
        {
            return;
        }

        ConsoleColor previous_color = Console.ForegroundColor;
        Console.ForegroundColor = ConsoleColor.Red;

        str = Time() + " " + str;
        if (stacktrace)
        {
            string trace = new StackTrace().ToString();
            str = str + "\n" + trace;
        }

        if (_linebegin == false)
        {
            Console.WriteLine("\n" + str);
        }
        else
        {
            Console.WriteLine(str);
        }

        AppendLogFile("\n" + str);
        _linebegin = true;

        // Restores the colour the console had before this call.
        Console.ForegroundColor = previous_color;
    }

    private static void AppendLogFile(string str)
    {
        if (WRITE_IN_FILE == false)
        {
            return;
        }

        if (string.IsNullOrEmpty(_path_logfile))
        {
            // Until an append has set _path_logfile, each append takes this path, runs later on
            // the UI thread and calls Init again.
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                try
                {
                    // The same lock guards the direct path below, so file appends never run
                    // concurrently.
                    lock (_locker)
                    {
                        Init();
                        if (File.Exists(_path_logfile))
                        {
                            File.AppendAllText(_path_logfile, str);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }
            });
            return;
        }

        try
        {
            lock (_locker)
            {
                if (File.Exists(_path_logfile))
                {
                    File.AppendAllText(_path_logfile, str);
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex);
        }
    }

    private static string Time()
    {
        // Produces text such as "[dd/MM/yyyy HH:mm:ss]" in local time.
        return DateTime.Now.ToString("[dd/MM/yyyy HH:mm:ss]");
    }

    private static bool PRINT_CLASSIC = true;
    private static bool PRINT_RED = false;
    private static bool WRITE_IN_FILE = true;
    private static string _path_logfile = string.Empty;
    private static bool _linebegin = true;
    private static object _locker = new object();
}
