/*
 * Drives a joystick base from its calibration screen. Background threads poll the serial port for
 * the grip, read HID reports into the latest-value fields, post those values to the screen every
 * few milliseconds, run the three-step calibration, and check for and install firmware. Every
 * serial exchange sent from here goes through Serial_Command, which holds the shared
 * SerialPortComManager's lock, so these threads do not interleave their commands. Each thread has
 * a run flag that its loop rereads: the Start methods clear the flag and join the previous thread
 * before starting a new one, and Destroy does this for all of them.
 */
using Avalonia.Interactivity;
using Avalonia.Threading;
using HidSharp;
using HidSharp.Reports;
using HidSharp.Reports.Input;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace Zalvotra;

/// <summary>
/// A joystick base: a serial port for its commands (and its grip's) and a HID game controller for
/// the live stick. Creating one opens and starts nothing.
/// </summary>
public class USB_device_base : USB_device
{
    /// <summary>
    /// The "VID_" and "PID_" prefixes are four characters, which StartListenningJoyStick cuts off
    /// before reading the rest as hex. Both fields are static and writable, so changing one affects
    /// every base.
    /// </summary>
    public static string BASE_VID = "VID_2341";
    public static string BASE_PID = "PID_8037";

    // Latest HID values, 0..65535 for the axes
    internal int _joystickX_value = 0;
    internal int _joystickY_value = 0;
    /// <summary>
    /// Filled from the Rx and Ry usages of the same HID reports as the base's own X and Y.
    /// </summary>
    internal int _grip_joystickX_value = 0;
    internal int _grip_joystickY_value = 0;
    /// <summary>
    /// Button2 sets this field and Button1 sets _main_button_value. Either is true for any non-zero
    /// logical value.
    /// </summary>
    internal bool _joyClic_button_value = false;
    internal bool _main_button_value = false;

    /// <summary>
    /// Each thread below is paired with a run flag that its loop rereads. A thread is stopped by
    /// clearing its flag and joining it. Only Destroy and StopCheckingIfGripIsConnected set the
    /// thread fields back to null.
    /// </summary>
    private Thread? _thread_joystick = null;
    private bool _thread_joystick_run = false;

    private Thread? _thread_grip_connexion = null;
    private bool _thread_grip_connexion_run = false;

    private Thread? _thread_updatingUI = null;
    private bool _thread_updatingUI_run = false;

    private Thread? _thread_calibration = null;
    private bool _thread_calibration_run = false;

    public USB_device_base(string comPort, string pnpDeviceId) : base(comPort, pnpDeviceId)
    {
    }

    /// <summary>
    /// Every base shares the one calibration screen returned by Instance, so listeners and loaders
    /// set through it act on the same screen whichever base calls.
    /// </summary>
    public UI_base_calibration UI()
    {
        return UI_base_calibration.Instance();
    }


    /// <summary>
    /// Polls the base for its grip; when the answer changes the callback is posted to the UI
    /// thread. The first answer is the starting state.
    /// </summary>
    public void On_GripConnexionDetected(Action callback_on_grip_connexion_changed)
    {
        // Stopping first leaves at most one polling thread, and the new callback replaces the old
        // one instead of both firing.
        StopCheckingIfGripIsConnected();

        _thread_grip_connexion_run = true;
        _thread_grip_connexion = new Thread(() =>
        {
            Logger.WriteLine_Red("[BASE] START check grip connexion");
            // This first read sets the baseline, so only a later change calls back. A failed read
            // counts as not connected, because Serial_isGripConnectedToTheBase returns false then.
            bool grip_connected = Serial_isGripConnectedToTheBase();
            while (_thread_grip_connexion_run)
            {
                // About five checks a second, each one a full open-send-close exchange in
                // Serial_Command.
                Thread.Sleep(200);
                bool now_connected = Serial_isGripConnectedToTheBase();
                // The flag is checked again so that a stop requested during the sleep or the
                // serial read posts no callback.
                if (now_connected != grip_connected && _thread_grip_connexion_run)
                {
                    grip_connected = now_connected;
                    // InvokeAsync queues the callback without waiting, so the polling keeps its
                    // pace while the UI thread handles it.
                    Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        callback_on_grip_connexion_changed?.Invoke();
                    });
                }
            }
            Logger.WriteLine_Red("[BASE] STOP check grip connexion");
        });
        _thread_grip_connexion.Start();
    }

    /// <summary>
    /// Blocks until the polling thread finishes its current sleep and serial read, which takes up
    /// to about 200 ms plus one exchange. With no thread running, this only clears the flag.
    /// </summary>
    public void StopCheckingIfGripIsConnected()
    {
        _thread_grip_connexion_run = false;
        _thread_grip_connexion?.Join();
        _thread_grip_connexion = null;
    }


    /// <summary>
    /// Reads the base's HID input reports on a background thread and keeps the latest values. With
    /// no HID device it logs that and ends.
    /// </summary>
    public void StartListenningJoyStick()
    {
        // A listener that is already running is stopped and joined before the new one starts, so
        // only one thread reads the HID stream. Its wait of at most 100 ms per loop keeps this
        // Join short.
        if (_thread_joystick != null)
        {
            _thread_joystick_run = false;
            _thread_joystick.Join();
        }

        _thread_joystick_run = true;
        _thread_joystick = new Thread(() =>
        {
            Logger.WriteLine_Red("[BASE] START listenning joystick");
            try
            {
                // Substring(4) drops "VID_" and "PID_", and base 16 parses 2341 as 0x2341 (9025)
                // and 8037 as 0x8037 (32823).
                int vid = Convert.ToInt32(BASE_VID.Substring(4), 16);
                int pid = Convert.ToInt32(BASE_PID.Substring(4), 16);
                // Only the first matching device is read. A second base with the same ids is
                // ignored.
                HidDevice device = DeviceList.Local.GetHidDevices(vid, pid).FirstOrDefault();
                HidStream stream = null;
                // A device that is found but cannot be opened ends the thread the same way as no
                // device: one log line, then a return. The finally block still logs STOP.
                if (device == null || !device.TryOpen(out stream))
                {
                    Logger.WriteLine("[BASE] no HID joystick found for " + BASE_VID + "&" + BASE_PID);
                    return;
                }

                using (stream)
                {
                    // The receiver started below reads the stream for this loop. The loop ends
                    // through the run flag, not through a read timeout.
                    stream.ReadTimeout = Timeout.Infinite;
                    ReportDescriptor descriptor = device.GetReportDescriptor();
                    // Only the first device item's values are parsed. Usages in any other item of
                    // the descriptor are not looked at.
                    DeviceItemInputParser parser = descriptor.DeviceItems[0].CreateDeviceItemInputParser();
                    HidDeviceInputReceiver receiver = descriptor.CreateHidDeviceInputReceiver();
                    // Sized to the largest input report, so any report the receiver hands back
                    // fits.
                    byte[] buffer = new byte[device.GetMaxInputReportLength()];
                    receiver.Start(stream);

                    while (_thread_joystick_run && receiver.IsRunning)
                    {
                        // Waking every 100 ms even when no report arrives lets the loop see a
                        // cleared run flag, so Join returns even when the stick is silent.
                        if (!receiver.WaitHandle.WaitOne(100))
                        {
                            continue;
                        }
                        // Drains every queued report before waiting again. Each parsed report
                        // overwrites the fields, so only the latest values remain.
                        while (receiver.TryRead(buffer, 0, out Report report))
                        {
                            if (parser.TryParseReport(buffer, 0, report))
                            {
                                ReadJoystickValues(parser);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception ends the thread after this log line, and the fields keep their
                // last values.
                Logger.WriteLine("[BASE] joystick : " + e.Message);
            }
            finally
            {
                Logger.WriteLine_Red("[BASE] STOP listenning joystick");
            }
        });
        _thread_joystick.IsBackground = true;
        _thread_joystick.Start();
    }

    /// <summary>
    /// Writes each recognised usage into its field. Values with any other usage fall through the
    /// switch, and a report that lacks a usage leaves that field unchanged.
    /// </summary>
    private void ReadJoystickValues(DeviceItemInputParser parser)
    {
        for (int i = 0; i < parser.ValueCount; i++)
        {
            DataValue data = parser.GetValue(i);
            // Only the first usage of each value is matched. FirstOrDefault gives 0 for a value
            // with no usage, which matches no case.
            Usage usage = (Usage)data.Usages.FirstOrDefault();
            // Each axis is scaled from its logical range to 0..65535
            int axis = (int)Math.Round(data.GetScaledValue(0, 65535));
            switch (usage)
            {
                case Usage.GenericDesktopX: _joystickX_value = axis; break;
                case Usage.GenericDesktopY: _joystickY_value = axis; break;
                case Usage.GenericDesktopRx: _grip_joystickX_value = axis; break;
                case Usage.GenericDesktopRy: _grip_joystickY_value = axis; break;
                case Usage.Button1: _main_button_value = data.GetLogicalValue() != 0; break;
                case Usage.Button2: _joyClic_button_value = data.GetLogicalValue() != 0; break;
            }
        }
    }


    /// <summary>
    /// Wires the screen's three buttons to this base, fills in the firmware text once from the
    /// serial port, then starts the refresh thread. The listeners and the firmware read run on the
    /// caller's thread.
    /// </summary>
    public void StartUpdatingUIRealTime()
    {
        UI_base_calibration ui = UI();
        ui.AddListenner_buttonOKBottomRight(OnClick_OK_ecranBaseCalibration);
        ui.AddListenner_buttonCalibration(OnClick_StartCalibration);
        ui.AddListenner_buttonCheckUpdates(OnClick_CheckFirmwareUpdate);

        // Clear loaders
        ui.ClearCalibrationLoaders_123();

        // A failed read leaves the version text as it was.
        if (Serial_GetFirmwareVersion(out string version))
        {
            ui.WriteCurrentFirmwareVersion(version);
        }

        // stop thread if running
        if (_thread_updatingUI != null)
        {
            _thread_updatingUI_run = false;
            _thread_updatingUI.Join();
        }

        _thread_updatingUI_run = true;
        _thread_updatingUI = new Thread(() =>
        {
            Logger.WriteLine_Red("[BASE] START update UI");
            // 8 ms between posts is about 125 screen updates a second. InvokeAsync does not wait,
            // so posts are queued at this pace whatever the UI thread's speed.
            int delayMS = 8;

            while (_thread_updatingUI_run)
            {
                Thread.Sleep(delayMS);

                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    ui.WriteRealTimePosition(_joystickX_value, _joystickY_value);
                    // Dividing by 65535.0 turns the raw axis into 0..1 for the circle: 0 gives 0,
                    // 32767 gives about 0.5 and 65535 gives 1. Only the base's X and Y are shown,
                    // not the grip axes.
                    ui.MoveCircleRealtimePosition((float)(_joystickX_value / 65535.0), (float)(_joystickY_value / 65535.0));
                });
            }

            Logger.WriteLine_Red("[BASE] STOP update UI");
        });
        _thread_updatingUI.IsBackground = true;
        _thread_updatingUI.Start();
    }


    /// <summary>
    /// The grip's three steps on the base's raw encoder angles (0..4095): min and max while the
    /// stick moves, the rest position, then min and max moved by the rest offset written to the
    /// base.
    /// </summary>
    private void OnClick_StartCalibration(object? sender, RoutedEventArgs args)
    {
        Logger.WriteLine("[BASE] Start calibration");
        UI_base_calibration ui = UI();

        // 12 s to move the stick through its whole range, then 6 s for the rest position, of which
        // only the last 2 s are sampled.
        int time_checking_limits = 12000;
        int time_checking_idle = 6000;

        // stop thread if running
        if (_thread_calibration != null)
        {
            // Clicking start again restarts the calibration. Join waits for the old thread to
            // notice its cleared flag.
            _thread_calibration_run = false;
            _thread_calibration.Join();
        }

        _thread_calibration_run = true;
        _thread_calibration = new Thread(() =>
        {
            Logger.WriteLine_Red("[BASE] START calibration");

            Dispatcher.UIThread.InvokeAsync(() =>
            {
                ui.InitCalibrationLoaders_123();
                ui.SetCalibrationLoader_1(0.0f);
            });

            // One stopwatch times both steps and is restarted at step 2.
            Stopwatch timer = new Stopwatch();
            timer.Start();

            // step 1: min and max of X,Y
            int Xmin = int.MaxValue;
            // Starting at the extremes means the first good read sets both min and max. If no read
            // succeeds they stay at int.MaxValue and int.MinValue, and the read count check below
            // rejects the step.
            int Ymin = int.MaxValue;
            int Xmax = int.MinValue;
            int Ymax = int.MinValue;
            // Counts X and Y reads together, so 100 means about 50 of each.
            int counter_TrueRead = 0;
            // The loop has no sleep: it reads as fast as the serial exchanges allow for the whole
            // 12 s.
            while (timer.ElapsedMilliseconds < time_checking_limits && _thread_calibration_run)
            {
                // A failed read only skips that axis for this round; the other axis may still be
                // read.
                if (Serial_GetRawAngle("RX", out int xx))
                {
                    Xmin = Math.Min(Xmin, xx);
                    Xmax = Math.Max(Xmax, xx);
                    counter_TrueRead++;
                }
                if (Serial_GetRawAngle("RY", out int yy))
                {
                    Ymin = Math.Min(Ymin, yy);
                    Ymax = Math.Max(Ymax, yy);
                    counter_TrueRead++;
                }

                // One post per round keeps the first loader at elapsed/12000, for example 0.5 at 6
                // s.
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    ui.SetCalibrationLoader_1((float)timer.ElapsedMilliseconds / time_checking_limits);
                });
            }

            // Fewer than 100 good reads, or a stop during the step, marks step 1 as failed and
            // clears the flag. Steps 2 and 3 are then skipped and the thread only logs and ends.
            if (counter_TrueRead < 100 || _thread_calibration_run == false)
            {
                _thread_calibration_run = false;
                Dispatcher.UIThread.InvokeAsync(() => ui.SetCalibrationLoaderErrors(1));
            }
            // Logged even after a failure, showing the unset extremes if nothing was read.
            Logger.WriteLine("BASE CALIBRATION MAXIMUMS : [" + Xmin + " , " + Xmax + "]  [" + Ymin + " , " + Ymax + "]");

            // step 2: rest position, sampled once the stick is released
            List<int> angleX_idle = new List<int>();
            List<int> angleY_idle = new List<int>();
            if (_thread_calibration_run)
            {
                // Completes the first loader before the rest step begins.
                Dispatcher.UIThread.InvokeAsync(() => ui.SetCalibrationLoader_1(1.0f, true));
                timer.Restart();

                while (timer.ElapsedMilliseconds < time_checking_idle && _thread_calibration_run)
                {
                    Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        ui.SetCalibrationLoader_2((float)timer.ElapsedMilliseconds / time_checking_idle);
                    });

                    // The first 4 s give the user time to release the stick, so samples come only
                    // from 4 s to 6 s. The 10 ms sleep keeps the waiting part from spinning.
                    if (timer.ElapsedMilliseconds > 4000)
                    {
                        if (Serial_GetRawAngle("RX", out int xx))
                        {
                            angleX_idle.Add(xx);
                        }
                        if (Serial_GetRawAngle("RY", out int yy))
                        {
                            angleY_idle.Add(yy);
                        }
                    }
                    else
                    {
                        Thread.Sleep(10);
                    }
                }

                // Each axis needs at least one rest sample, or the step fails the same way as step
                // 1.
                if (angleX_idle.Count < 1 || angleY_idle.Count < 1 || _thread_calibration_run == false)
                {
                    _thread_calibration_run = false;
                    Dispatcher.UIThread.InvokeAsync(() => ui.SetCalibrationLoaderErrors(2));
                }
            }

            // step 3: the most frequent rest angle becomes the middle of the range
            if (_thread_calibration_run)
            {
                // Groups equal angles and takes the most frequent one, which ignores rare jitter:
                // samples 2100, 2101, 2100 give 2100. On a tie the value seen first wins, because
                // GroupBy keeps first-appearance order and OrderByDescending is stable.
                int centerX = angleX_idle.GroupBy(i => i).OrderByDescending(group => group.Count()).First().Key;
                int centerY = angleY_idle.GroupBy(i => i).OrderByDescending(group => group.Count()).First().Key;

                // Moves the range so that its middle lands on the rest angle. The tests expect a
                // range of 1000..3000 with a rest of 2100 to give an offset of 100.
                float offsetX = AngleHelper.GetClockWiseAngleDiffFromTo4096(AngleHelper.GetClockwiseMiddleAngle4096(Xmin, Xmax), centerX);
                float offsetY = AngleHelper.GetClockWiseAngleDiffFromTo4096(AngleHelper.GetClockwiseMiddleAngle4096(Ymin, Ymax), centerY);

                // The float offset is truncated to an int and the sum taken modulo 4096, so an end
                // that passes the top of the encoder's 0..4095 circle wraps round: 4000 plus 200
                // gives 104.
                Xmax = (Xmax + (int)offsetX) % 4096;
                Xmin = (Xmin + (int)offsetX) % 4096;
                Ymax = (Ymax + (int)offsetY) % 4096;
                Ymin = (Ymin + (int)offsetY) % 4096;
                Logger.WriteLine("BASE CALIBRATION OFFSET : [" + offsetX + " , " + offsetY + "] -> [" + Xmin + " , " + Xmax + "]  [" + Ymin + " , " + Ymax + "]");

                Dispatcher.UIThread.InvokeAsync(() => ui.SetCalibrationLoader_2(1.0f, true));

                // && stops at the first write the base does not acknowledge with 0, so no later
                // value is sent after a failure. The order C5, C7, C6, C8 is also the order the
                // tests expect on the port.
                bool success = Serial_Calibration("C5", Xmin) &&
                               Serial_Calibration("C7", Xmax) &&
                               Serial_Calibration("C6", Ymin) &&
                               Serial_Calibration("C8", Ymax);

                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (success)
                        ui.SetCalibrationLoader_3(1.0f, true);
                    else
                        ui.SetCalibrationLoader_3(1.0f, false, true);
                });
            }

            Logger.WriteLine_Red("[BASE] STOP calibration");
        });
        _thread_calibration.Start();
    }


    /// <summary>
    /// Stops all of this base's threads and its port use before the main menu is shown.
    /// </summary>
    public void OnClick_OK_ecranBaseCalibration(object? sender, RoutedEventArgs args)
    {
        Destroy();
        MainWindow.Instance().GoBackToMainMenu();
    }


    /// <summary>
    /// Compares the base's firmware with the server's, offers the update when it is older, then
    /// downloads and uploads it with the loader's progression.
    /// </summary>
    private void OnClick_CheckFirmwareUpdate(object? sender, RoutedEventArgs args)
    {
        UI_base_calibration ui = UI();
        // version.json and the firmware file are both read from the /firmware/ folder of the API
        // URL.
        string firmware_base_url = MainWindow.ApiUrl() + "/firmware/";
        ui.ShowLoader("Firmware update", "Looking for a new firmware ...", true);

        // The HTTP request and the serial version read run off the UI thread, and the decision is
        // posted back to it.
        new Thread(() =>
        {
            bool read = HttpHelper.ReadJsonUrl(firmware_base_url + "version.json", out Dictionary<string, string> latest_version);
            Serial_GetFirmwareVersion(out string current_version);

            Dispatcher.UIThread.InvokeAsync(() =>
            {
                ui.HideLoader();
                // A failed read, a null dictionary, or a missing version or filename key all end
                // with this same message.
                if (!read || latest_version == null || !latest_version.ContainsKey("version") || !latest_version.ContainsKey("filename"))
                {
                    ui.ShowPopup("Firmware update", "The latest firmware version could not be read.");
                }
                else if (!FirmwareUploadHelper.IsVersionLessThan(current_version, latest_version["version"]))
                {
                    // An update is offered only when the current version is less than the
                    // server's. An equal or newer version is reported as up to date.
                    ui.ShowPopup("Firmware update", "The firmware (v" + current_version + ") is up to date.");
                }
                else
                {
                    // OK starts UpdateFirmware with the file named in the JSON. The empty action
                    // leaves everything as it is on cancel.
                    ui.ShowPopup(
                        "New firmware found !",
                        "Would you like to update the base from v" + current_version + " to v" + latest_version["version"] + " ? Click OK to continue",
                        () => UpdateFirmware(firmware_base_url + latest_version["filename"]),
                        () => { }
                    );
                }
            });
        }).Start();
    }

    /// <summary>
    /// Nothing else talks to the port while it uploads: the base's threads are stopped first, and
    /// the popup's OK returns to the main screen, where the base is found again.
    /// </summary>
    private void UpdateFirmware(string url)
    {
        UI_base_calibration ui = UI();
        Destroy();
        ui.ShowLoader("Firmware update", "Downloading ...", false);

        // Every end of the update, success or failure, goes through on_done. It posts to the UI
        // thread, so it can be called from any thread, and its popup's OK returns to the main
        // menu.
        Action<bool> on_done = (bool success) =>
        {
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                ui.HideLoader();
                ui.ShowPopup("Firmware update", success ? "The firmware has been updated." : "The firmware update failed.", () =>
                {
                    MainWindow.Instance().GoBackToMainMenu();
                });
            });
        };

        // Three callbacks are passed: progress, the downloaded bytes, and a failure that reports
        // the update as failed.
        HttpHelper.DownloadFirmware(url,
            (float progression) => ui.LoaderSetProgression("Downloading ...", progression),
            (byte[] firmware) =>
            {
                // Zero bytes count as a failed download.
                if (firmware.Length == 0)
                {
                    on_done(false);
                    return;
                }
                // The bytes go to a new temporary file because UploadFirmware takes a path. The
                // file is not deleted here.
                string path = Path.GetTempFileName();
                File.WriteAllBytes(path, firmware);
                new FirmwareUploadHelper().UploadFirmware(this, path,
                    (float progression) => ui.LoaderSetProgression("Uploading ...", progression),
                    on_done,
                    null);
            },
            () => on_done(false));
    }


    /// <summary>
    /// Stops and joins each of the base's threads, then the disconnection watch.
    /// </summary>
    public new void Destroy()
    {
        Logger.WriteLine("[USB BASE] DESTROY BASE");

        // All flags are cleared before any Join, so the threads wind down together rather than one
        // after another. The grip poll is stopped and joined inside StopCheckingIfGripIsConnected.
        _thread_updatingUI_run = false;
        _thread_calibration_run = false;
        _thread_joystick_run = false;
        StopCheckingIfGripIsConnected();

        _thread_calibration?.Join();
        _thread_updatingUI?.Join();
        _thread_joystick?.Join();

        // Set to null so that the Start methods find no earlier thread to join.
        _thread_calibration = null;
        _thread_updatingUI = null;
        _thread_joystick = null;

        // This method hides USB_device.Destroy with new rather than overriding it, so the threads
        // are stopped only when it is called through a USB_device_base reference.
        base.Destroy();
    }


    public bool Serial_isAlive()
    {
        // Sends "B AL 0". Any reply that ExtractValue can read as a string counts as alive.
        return SerialPortComManager.Instance().ExtractValue(Serial_Command("AL", 0), out string value);
    }

    public bool Serial_isGripConnectedToTheBase()
    {
        // True only for a reply read as the integer 1. A reply of 0, any other number, or a failed
        // exchange gives false.
        return SerialPortComManager.Instance().ExtractValue(Serial_Command("GC", 0), out int value) && value == 1;
    }

    private bool Serial_GetFirmwareVersion(out string version)
    {
        return SerialPortComManager.Instance().ExtractValue(Serial_Command("FW", 0), out version);
    }

    private bool Serial_GetRawAngle(string axis, out int value)
    {
        // The axis name is sent as the command code, so the line is "B RX 0" or "B RY 0".
        return SerialPortComManager.Instance().ExtractValue(Serial_Command(axis, 0), out value);
    }

    /// <summary>
    /// Writes one calibration value (C5 min X, C6 min Y, C7 max X, C8 max Y); the base answers 0.
    /// </summary>
    private bool Serial_Calibration(string code, int value)
    {
        // The line carries the value, for example "B C5 1100". Any answer other than 0, or one
        // that cannot be read, counts as failure.
        return SerialPortComManager.Instance().ExtractValue(Serial_Command(code, value), out int answer) && answer == 0;
    }

    /// <summary>
    /// One "B &lt;code&gt; &lt;value&gt;" line under the shared manager's lock: open, send, close.
    /// An empty reply when the port cannot be opened.
    /// </summary>
    private string Serial_Command(string code, int value)
    {
        // Locking the manager instance keeps the open, send and close of one command together, so
        // the grip poll, calibration and firmware threads never mix their exchanges.
        lock (SerialPortComManager.Instance())
        {
            string response = string.Empty;
            if (SerialPortComManager.Instance().OpenIfNeeded(this))
            {
                response = SerialPortComManager.Instance().ExecuteCommand("B" + " " + code + " " + value.ToString() + "\n");
            }
            // The port is closed after every command, even when it could not be opened, so each
            // exchange starts with a fresh open.
            SerialPortComManager.Instance().Close();
            return response;
        }
    }
}
