/*
 * Drives a joystick grip that hangs off a base device and calibrates it through a calibration
 * screen. One background thread keeps drawing the live joystick values, which it reads from the
 * base object. A second background thread measures how far the stick travels and where it rests,
 * shifts the range to that resting point, and writes the new limits to the grip over serial. Each
 * thread is stopped by clearing its bool flag and then joining it, and both send their screen
 * updates through the Avalonia dispatcher. Every serial helper locks the shared
 * SerialPortComManager, sends one text command, reads back an integer and closes the port.
 */
using Zalvotra;
using ArduinoUploader.Hardware;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Metadata;
using Avalonia.Platform;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using Avalonia.VisualTree;
using System.IO.Ports;

namespace Zalvotra;

public class USB_device_grip : USB_device
{
    /// <summary>
    /// Base device that supplies the live joystick and button values shown on screen; it is
    /// destroyed along with this grip when OK is pressed.
    /// </summary>
    private USB_device_base _attached_base;

    /// <summary>
    /// Public static and not readonly, so any code in the program can reassign these identifier
    /// strings.
    /// </summary>
    public static string GRIP_VID = "VID_2342";
    public static string GRIP_PID = "PID_803F";

    /// <summary>
    /// Live-view thread; its loop runs while the flag below is true, and the flag is cleared by a
    /// restart or by Destroy.
    /// </summary>
    private Thread? _thread_updatingUI = null;
    private bool _thread_updatingUI_run = false;

    /// <summary>
    /// Calibration thread; its flag is checked between samples and also serves as the error state,
    /// since any failed check sets it to false and skips every later step.
    /// </summary>
    private Thread? _thread_calibration = null;
    private bool _thread_calibration_run = false;

    private UI_grip_calibration _UI;

    /// <summary>
    /// Builds the USB_device part from the base's COM port and PnP id, so the grip and the base use
    /// the same port identity.
    /// </summary>
    public USB_device_grip(USB_device_base usb_device_base) : base(usb_device_base._comPort, usb_device_base._pnpDeviceId)
    {
        _attached_base = usb_device_base;
        _UI = UI_grip_calibration.Instance();
    }

    /// <summary>
    /// Fetches the screen from UI_grip_calibration.Instance() at each call instead of returning the
    /// _UI field.
    /// </summary>
    public UI_grip_calibration UI()
    {
        return UI_grip_calibration.Instance();
    }


    public void StartUpdatingUIRealTime()
    {
        // Connects the screen's OK and calibration buttons before the live view starts.
        _UI.AddListenner_buttonOKBottomRight(OnClick_OK_ecranGripCalibration);
        _UI.AddListenner_buttonCalibration(OnClick_StartCalibration);

        // Clear loaders
        _UI.ClearCalibrationLoaders_123();

        // stop thread if running
        if (_thread_updatingUI != null)
        {
            // Stops any earlier loop and joins it before a new one starts, so only one loop posts
            // position updates; the join blocks the caller for about one loop pass.
            _thread_updatingUI_run = false;
            _thread_updatingUI.Join();
        }

        // define new thread
        _thread_updatingUI_run = true;
        // The loop reads no serial data itself; it only shows the values already held in the base
        // object's fields.
        _thread_updatingUI = new Thread(() =>
        {
            Logger.WriteLine_Red("[GRIP] START update UI");
            // As a background thread it does not keep the process alive if the window closes
            // without Destroy being called.
            Thread.CurrentThread.IsBackground = true;
            // About 8 ms per pass, so roughly 125 callbacks a second are posted, whether or not
            // the earlier ones have run yet.
            int delayMS = 8;

            while (_thread_updatingUI_run)
            {
                Thread.Sleep(delayMS);

                // The base fields are read when the dispatcher runs this callback, not when it is
                // posted, so the value shown is the latest one at that moment.
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    _UI.WriteRealTimePosition(_attached_base._grip_joystickX_value, _attached_base._grip_joystickY_value,
                                              _attached_base._joyClic_button_value, _attached_base._main_button_value);

                    // UI move cercle
                    float xx = (float)((_attached_base._grip_joystickX_value) / 65535.0);
                    // Scales the raw values to a fraction of 65535 for the circle; for example
                    // 32768 gives about 0.5, the middle of the pad.
                    float yy = (float)((_attached_base._grip_joystickY_value) / 65535.0);
                    _UI.MoveCircleRealtimePosition(xx, yy);
                });
            }

            Logger.WriteLine_Red("[GRIP] STOP update UI");
        });

        _thread_updatingUI.Start();
    }




    /// <summary>
    /// Runs two timed measuring phases on its own thread, then a third step that writes the result,
    /// each with its own progress loader; a failure in one phase marks that loader as an error and
    /// skips the phases after it.
    /// </summary>
    private void OnClick_StartCalibration(object? sender, RoutedEventArgs args)
    {
        Logger.WriteLine("[GRIP] Start calibration");

        // 12 seconds enough to collect max and min (tends to keep 4096-MAX != MIN-0...)
        // 6 seconds enough to collect  idle position 
        int time_checking_limits = 12000;
        // The first 4000 ms of this window are used to let go of the stick, so only about the last
        // 2000 ms are sampled.
        int time_checking_idle = 6000;

        // stop thread if running
        if (_thread_calibration != null)
        {
            // A click during a running calibration cancels it and waits for it to finish before
            // starting again.
            _thread_calibration_run = false;
            _thread_calibration.Join();
        }

        // The flag is set before the thread starts, so a Destroy that comes first ends both
        // phases.
        _thread_calibration_run = true;
        _thread_calibration = new Thread(() =>
        {
            Logger.WriteLine_Red("[GRIP] START calibration");


            // define start of loader 1
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                _UI.InitCalibrationLoaders_123();
                _UI.SetCalibrationLoader_1(0.0f);
            });

            // chrono 
            Stopwatch timer = new Stopwatch();
            timer.Start();

            // max values of X,Y
            int Xmin = int.MaxValue;
            int Ymin = int.MaxValue;
            int Xmax = int.MinValue;
            int Ymax = int.MinValue;
            // Counts X and Y reads that succeed, added together, so the threshold of 100 below is
            // met by, for example, 50 good X reads and 50 good Y reads.
            int counter_TrueRead = 0;
            // The loop has no sleep, so its pace is set by the serial round trips, and each pass
            // also posts one loader update.
            while (timer.ElapsedMilliseconds < time_checking_limits && _thread_calibration_run)
            {
                // Get angle X from grip
                int xx;
                if (Serial_GetRawAngleX(out xx))
                {
                    Xmin = Math.Min(Xmin, xx); // 1:DOWN-DOWN
                    Xmax = Math.Max(Xmax, xx); // 3:TOP-DOWN
                    counter_TrueRead++;
                }

                // Get angle Y from grip
                int yy;
                if (Serial_GetRawAngleY(out yy))
                {
                    Ymin = Math.Min(Ymin, yy); // 2:DOWN-TOP
                    Ymax = Math.Max(Ymax, yy); // 4:TOP-TOP
                    counter_TrueRead++;
                }

                // update loader 1
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Divides the elapsed time by the window; 6000 ms of 12000 gives 0.5, and the
                    // timer keeps running after the loop ends, so a late callback can show a value
                    // a little above 1.
                    var progression = (float)timer.ElapsedMilliseconds / time_checking_limits;
                    _UI.SetCalibrationLoader_1(progression); // 0 --> 1
                });
            }

            // check if all data are True
            if (counter_TrueRead < 100 || _thread_calibration_run == false)
            {
                // Clearing the flag here makes the checks below skip the idle phase and the
                // writes, and loader 1 is marked as failed.
                _thread_calibration_run = false;
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    _UI.SetCalibrationLoaderErrors(1);
                });
            }

            // print retreived values from grip for min max x/y
            Logger.WriteLine("CLAIBRATION MAXIMUMS : [" + Xmin.ToString() + " , " + Xmax.ToString() + "]  [" + Ymin.ToString() + " , " + Ymax.ToString() + "]");


            // restaure process only if all data is OK
            if (_thread_calibration_run)
            {
                // Reached only when enough reads succeeded and nothing cancelled the run.
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    _UI.SetCalibrationLoader_1(1.0f, true);  //sucess
                });



                // reset timer for collecting grip idle 
                timer.Restart();


                // get idle angles from grip
                List<float> angleX_grip_idle = new List<float>();
                // Lists of float; the int readings are widened when they are added, so the center
                // found later is a float.
                List<float> angleY_grip_idle = new List<float>();

                // Checks the same flag as the first phase, so Destroy or a new click also stops
                // this one.
                while (timer.ElapsedMilliseconds < time_checking_idle && _thread_calibration_run)
                {
                    // update loader 2
                    Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        var progression = (float)timer.ElapsedMilliseconds / time_checking_idle;
                        _UI.SetCalibrationLoader_2(progression);
                    });

                    // Sampling starts only after 4000 ms and runs with no sleep; before that the
                    // loop just shows progress every 10 ms.
                    if (timer.ElapsedMilliseconds > 4000) //wait joysticl release
                    {
                        // Get angle X from grip
                        int xx;
                        if (Serial_GetRawAngleX(out xx))
                        {
                            angleX_grip_idle.Add(xx);
                        }

                        // Get angle Y from grip
                        int yy;
                        if (Serial_GetRawAngleY(out yy))
                        {
                            angleY_grip_idle.Add(yy);
                        }
                    }
                    else
                    {
                        Thread.Sleep(10);
                    }
                }

                // check if all data are True
                if (angleX_grip_idle.Count < 1 || angleY_grip_idle.Count < 1 || _thread_calibration_run == false)
                {
                    // No idle sample on either axis counts as a phase 2 failure and stops the
                    // calibration.
                    _thread_calibration_run = false;
                    Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        _UI.SetCalibrationLoaderErrors(2);
                    });
                }


                // restaure process only if all data is OK
                if (_thread_calibration_run)
                {
                    // faire une liste de la valeur centrale la plus freqente en x
                    var mesureFrequenceX = angleX_grip_idle
                                                .GroupBy(i => i)
                                                .OrderByDescending(group => group.Count())
                                                .ToList();
                    // Groups equal readings and sorts the groups by size, largest first, so
                    // element 0 holds the most frequent resting value; for [512, 512, 513] that is
                    // 512. On a tie the value that appeared first wins, because LINQ keeps the
                    // order of first appearance and sorts stably.
                    var mesureFrequenceY = angleY_grip_idle
                                                .GroupBy(i => i)
                                                .OrderByDescending(group => group.Count())
                                                .ToList();

                    // check if all data are True
                    if (mesureFrequenceX.Count < 1 || mesureFrequenceY.Count < 1 || _thread_calibration_run == false)
                    {
                        // The lists are already known to be non-empty here, so this branch is
                        // reached only when the flag was cleared in the meantime.
                        _thread_calibration_run = false;
                        Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            _UI.SetCalibrationLoaderErrors(2);
                        });
                    }


                    // restaure process only if all data is OK
                    if (_thread_calibration_run)
                    {
                        // The most frequent idle reading on each axis becomes the center to apply.
                        var centerX_aAppliquer = mesureFrequenceX[0].Key;
                        var centerY_aAppliquer = mesureFrequenceY[0].Key;

                        // find centre with gap from start/end 90°
                        float clockWiseMiddleAngle_X_courrant = AngleHelper.GetClockwiseMiddleAngle1024(Xmin, Xmax);
                        // AngleHelper works out the current middle of the swept range from the raw
                        // min and max.
                        float clockWiseMiddleAngle_Y_courrant = AngleHelper.GetClockwiseMiddleAngle1024(Ymin, Ymax);

                        // find offset x,y
                        float offsetX = AngleHelper.GetClockWiseAngleDiffFromTo1024(clockWiseMiddleAngle_X_courrant, centerX_aAppliquer);
                        // Offset from the current middle to the measured rest point, found by
                        // AngleHelper; it is added to both limits below.
                        float offsetY = AngleHelper.GetClockWiseAngleDiffFromTo1024(clockWiseMiddleAngle_Y_courrant, centerY_aAppliquer);

                        // define new calibration
                        Xmax = (Xmax + (int)offsetX) % 1023;
                        Xmin = (Xmin + (int)offsetX) % 1023;
                        Ymax = (Ymax + (int)offsetY) % 1023;
                        Ymin = (Ymin + (int)offsetY) % 1023;

                        // print new calibrations
                        Logger.WriteLine(" centreX_courrant : " + (clockWiseMiddleAngle_X_courrant.ToString() + " --> centerX_aAppliquer : " + centerX_aAppliquer.ToString()));
                        Logger.WriteLine(" centreY_courrant : " + (clockWiseMiddleAngle_Y_courrant.ToString() + " --> centerY_aAppliquer : " + centerY_aAppliquer.ToString()));
                        Logger.WriteLine("OFFSET : [" + offsetX.ToString() + " , " + offsetY.ToString() + "] ");
                        Logger.WriteLine("CLAIBRATION MAXIMUMS OFFSET : [" + Xmin.ToString() + " , " + Xmax.ToString() + "]  [" + Ymin.ToString() + " , " + Ymax.ToString() + "]");


                        // update loader 2
                        Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            // Loader 2 is marked as done before the writes are sent; loader 3 then
                            // shows whether the writes succeeded.
                            _UI.SetCalibrationLoader_2(1.0f, true);  //sucess
                        });


                        // write min max calibration to grip
                        bool success = Serial_CalibrationSetMinX(Xmin) &&
                                       Serial_CalibrationSetMaxX(Xmax) &&
                                       Serial_CalibrationSetMinY(Ymin) &&
                                       Serial_CalibrationSetMaxY(Ymax);

                        // The four writes are joined with &&, so the first failed write stops the
                        // rest from being sent, and loader 3 is marked as failed.
                        Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            if (success)
                                _UI.SetCalibrationLoader_3(1.0f, true);
                            else
                                _UI.SetCalibrationLoader_3(1.0f, false, true);
                        });

                    }
                }

            }

            // Logged on every path out of the thread, whether it succeeded, failed or was
            // cancelled.
            Logger.WriteLine_Red("[GRIP] STOP calibration");
        });

        _thread_calibration.Start();
    }


    /// <summary>
    /// Tears down both devices and their threads before going back to the main menu; the joins in
    /// Destroy run on the UI thread, and the threads only post callbacks with InvokeAsync, without
    /// waiting for them.
    /// </summary>
    public void OnClick_OK_ecranGripCalibration(object? sender, RoutedEventArgs args)
    {
        _attached_base.Destroy();   //also destroy grip
        Destroy();
        MainWindow.Instance().GoBackToMainMenu();
    }

    /// <summary>
    /// Declared with new, so it hides USB_device.Destroy instead of overriding it; code that holds
    /// this object as a USB_device calls only the base version and leaves both threads running.
    /// </summary>
    public new void Destroy()
    {
        Logger.WriteLine("[USB GRIP] DESTROY GRIP");
        base.Destroy();

        // stop thread if running
        if (_thread_updatingUI != null)
            _thread_updatingUI_run = false;

        // Both flags are cleared before either join, so the two loops wind down at the same time.
        if (_thread_calibration != null)
            _thread_calibration_run = false;

        _thread_calibration?.Join();
        _thread_updatingUI?.Join();

        // Clearing the references lets the next start skip the stop-and-join step.
        _thread_calibration = null;
        _thread_updatingUI = null;
    }




    /// <summary>
    /// Reads the raw X angle with the text command "G RX 0"; the lock keeps other users of the same
    /// manager from sending commands in between, and the port is closed on both the success path
    /// and the failure path.
    /// </summary>
    private bool Serial_GetRawAngleX(out int value)
    {
        lock (SerialPortComManager.Instance())
        {
            if (SerialPortComManager.Instance().OpenIfNeeded(this))
            {
                var response = SerialPortComManager.Instance().ExecuteCommand("G" + " " + "RX" + " " + "0\n");
                var ret = SerialPortComManager.Instance().ExtractValue(response, out value);
                SerialPortComManager.Instance().Close();
                return ret;
            }

            // If the port cannot be opened, the out value is 0 and the method returns false.
            value = 0;
            SerialPortComManager.Instance().Close();
            return false;
        }
    }

    /// <summary>
    /// Same steps as the X read, using the command RY.
    /// </summary>
    private bool Serial_GetRawAngleY(out int value)
    {
        lock (SerialPortComManager.Instance())
        {
            if (SerialPortComManager.Instance().OpenIfNeeded(this))
            {
                var response = SerialPortComManager.Instance().ExecuteCommand("G" + " " + "RY" + " " + "0\n");
                var ret = SerialPortComManager.Instance().ExtractValue(response, out value);
                SerialPortComManager.Instance().Close();
                return ret;
            }

            value = 0;
            SerialPortComManager.Instance().Close();
            return false;
        }
    }

    /// <summary>
    /// Same request-reply pattern, using the command AX instead of the raw RX command.
    /// </summary>
    private bool Serial_GetAngleX(out int value)
    {
        lock (SerialPortComManager.Instance())
        {
            if (SerialPortComManager.Instance().OpenIfNeeded(this))
            {
                var response = SerialPortComManager.Instance().ExecuteCommand("G" + " " + "AX" + " " + "0\n");
                var ret = SerialPortComManager.Instance().ExtractValue(response, out value);
                SerialPortComManager.Instance().Close();
                return ret;
            }

            value = 0;
            SerialPortComManager.Instance().Close();
            return false;
        }
    }

    /// <summary>
    /// Same pattern, using the command AY.
    /// </summary>
    private bool Serial_GetAngleY(out int value)
    {
        lock (SerialPortComManager.Instance())
        {
            if (SerialPortComManager.Instance().OpenIfNeeded(this))
            {
                var response = SerialPortComManager.Instance().ExecuteCommand("G" + " " + "AY" + " " + "0\n");
                var ret = SerialPortComManager.Instance().ExtractValue(response, out value);
                SerialPortComManager.Instance().Close();
                return ret;
            }

            value = 0;
            SerialPortComManager.Instance().Close();
            return false;
        }
    }

    /// <summary>
    /// Asks for stored calibration slot C1 and logs the raw reply before parsing it.
    /// </summary>
    private bool Serial_CalibrationGetMinX(out int value)
    {
        lock (SerialPortComManager.Instance())
        {
            if (SerialPortComManager.Instance().OpenIfNeeded(this))
            {
                var response = SerialPortComManager.Instance().ExecuteCommand("G" + " " + "C1" + " " + "0\n");
                Logger.WriteLine("[Serial_CalibrationGetMinX] " + response);
                var ret = SerialPortComManager.Instance().ExtractValue(response, out value);
                SerialPortComManager.Instance().Close();
                return ret;
            }

            value = 0;
            SerialPortComManager.Instance().Close();
            return false;
        }
    }

    /// <summary>
    /// Reads slot C2 the same way, without logging.
    /// </summary>
    private bool Serial_CalibrationGetMinY(out int value)
    {
        lock (SerialPortComManager.Instance())
        {
            if (SerialPortComManager.Instance().OpenIfNeeded(this))
            {
                var response = SerialPortComManager.Instance().ExecuteCommand("G" + " " + "C2" + " " + "0\n");
                var ret = SerialPortComManager.Instance().ExtractValue(response, out value);
                SerialPortComManager.Instance().Close();
                return ret;
            }

            value = 0;
            SerialPortComManager.Instance().Close();
            return false;
        }
    }

    /// <summary>
    /// Reads slot C3.
    /// </summary>
    private bool Serial_CalibrationGetMaxX(out int value)
    {
        lock (SerialPortComManager.Instance())
        {
            if (SerialPortComManager.Instance().OpenIfNeeded(this))
            {
                var response = SerialPortComManager.Instance().ExecuteCommand("G" + " " + "C3" + " " + "0\n");
                var ret = SerialPortComManager.Instance().ExtractValue(response, out value);
                SerialPortComManager.Instance().Close();
                return ret;
            }

            value = 0;
            SerialPortComManager.Instance().Close();
            return false;
        }
    }

    /// <summary>
    /// Reads slot C4.
    /// </summary>
    private bool Serial_CalibrationGetMaxY(out int value)
    {
        lock (SerialPortComManager.Instance())
        {
            if (SerialPortComManager.Instance().OpenIfNeeded(this))
            {
                var response = SerialPortComManager.Instance().ExecuteCommand("G" + " " + "C4" + " " + "0\n");
                var ret = SerialPortComManager.Instance().ExtractValue(response, out value);
                SerialPortComManager.Instance().Close();
                return ret;
            }

            value = 0;
            SerialPortComManager.Instance().Close();
            return false;
        }
    }

    /// <summary>
    /// Writes the value after the command code, for example "G C5 300", then reuses the parameter
    /// to hold the parsed reply; it succeeds only if the reply parses and equals 0.
    /// </summary>
    private bool Serial_CalibrationSetMinX(int value)
    {
        lock (SerialPortComManager.Instance())
        {
            if (SerialPortComManager.Instance().OpenIfNeeded(this))
            {
                var response = SerialPortComManager.Instance().ExecuteCommand("G" + " " + "C5" + " " + value.ToString() + "\n");
                var ret = SerialPortComManager.Instance().ExtractValue(response, out value);
                SerialPortComManager.Instance().Close();
                return (value == 0) && ret;
            }

            SerialPortComManager.Instance().Close();
            return false;
        }
    }

    /// <summary>
    /// Same write pattern, using code C6, which is sent during calibration as the Y minimum.
    /// </summary>
    private bool Serial_CalibrationSetMinY(int value)
    {
        lock (SerialPortComManager.Instance())
        {
            if (SerialPortComManager.Instance().OpenIfNeeded(this))
            {
                var response = SerialPortComManager.Instance().ExecuteCommand("G" + " " + "C6" + " " + value.ToString() + "\n");
                var ret = SerialPortComManager.Instance().ExtractValue(response, out value);
                SerialPortComManager.Instance().Close();
                return (value == 0) && ret;
            }

            SerialPortComManager.Instance().Close();
            return false;
        }
    }

    /// <summary>
    /// Same write pattern, using code C7, which is sent as the X maximum.
    /// </summary>
    private bool Serial_CalibrationSetMaxX(int value)
    {
        lock (SerialPortComManager.Instance())
        {
            if (SerialPortComManager.Instance().OpenIfNeeded(this))
            {
                var response = SerialPortComManager.Instance().ExecuteCommand("G" + " " + "C7" + " " + value.ToString() + "\n");
                var ret = SerialPortComManager.Instance().ExtractValue(response, out value);
                SerialPortComManager.Instance().Close();
                return (value == 0) && ret;
            }

            SerialPortComManager.Instance().Close();
            return false;
        }
    }

    /// <summary>
    /// Same write pattern, using code C8, which is sent as the Y maximum.
    /// </summary>
    private bool Serial_CalibrationSetMaxY(int value)
    {
        lock (SerialPortComManager.Instance())
        {
            if (SerialPortComManager.Instance().OpenIfNeeded(this))
            {
                var response = SerialPortComManager.Instance().ExecuteCommand("G" + " " + "C8" + " " + value.ToString() + "\n");
                var ret = SerialPortComManager.Instance().ExtractValue(response, out value);
                SerialPortComManager.Instance().Close();
                return (value == 0) && ret;
            }

            SerialPortComManager.Instance().Close();
            return false;
        }
    }

    /// <summary>
    /// Sends CL with argument 0 and treats a parsed reply of 0 as success, like the set commands.
    /// </summary>
    private bool Serial_ClearCalibration()
    {
        lock (SerialPortComManager.Instance())
        {
            if (SerialPortComManager.Instance().OpenIfNeeded(this))
            {
                var response = SerialPortComManager.Instance().ExecuteCommand("G" + " " + "CL" + " " + "0\n");
                var ret = SerialPortComManager.Instance().ExtractValue(response, out int value);
                SerialPortComManager.Instance().Close();
                return (value == 0) && ret;
            }
            SerialPortComManager.Instance().Close();
            return false;
        }
    }

}
