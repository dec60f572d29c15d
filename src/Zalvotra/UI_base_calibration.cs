/*
 * Drives the base calibration screen of the main window. Every method looks up its control by name
 * through MainWindow.Instance() and writes to it, and Instance() hands out one shared object. Each
 * button handler a caller gives replaces the previous one, so each button keeps a single handler
 * from here. A popup stores OK and Cancel actions and runs the matching one after hiding itself. A
 * loader panel shows a line filled to a given fraction, or animated by a background thread that
 * posts its updates to the UI thread, and three step icons go from cleared to grey placeholders to
 * green, checked or red fills.
 */
using System;
using System.Dynamic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Timers;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;

namespace Zalvotra;

public class UI_base_calibration {

    /// <summary>
    /// Created on the first call to Instance() and kept from then on; nothing in this class resets
    /// it.
    /// </summary>
    private static UI_base_calibration _instance;

    // Callbacks
    private System.Action _callback_on_click_ok_popup;
    /// <summary>
    /// Replaced on each ShowPopup call, so only the actions of the latest popup run; a null action
    /// means the button only hides the popup.
    /// </summary>
    private System.Action _callback_on_click_cancel_popup;

    // garde en mémoire les lambda de on click (pour les remove)
    private bool _on_click_ok_popup_event_set = false;
    /// <summary>
    /// Set once the OK or Cancel handler is attached, so later ShowPopup calls do not subscribe
    /// again; without them each popup would add one more handler and a single click would run the
    /// callback several times.
    /// </summary>
    private bool _on_click_cancel_popup_event_set = false;
    /// <summary>
    /// The handler last given to each AddListenner_ method, kept so the next call can unsubscribe
    /// it before adding its replacement.
    /// </summary>
    private EventHandler<RoutedEventArgs> _callback_on_click_calibration = null;
    private EventHandler<RoutedEventArgs> _callback_on_click_okBottomRight = null;
    private EventHandler<RoutedEventArgs> _callback_on_click_checkUpdates = null;


    // thread pour la loading animation (infinie)
    private Thread _thread_infinite_loader = null;
    /// <summary>
    /// Loop condition for the animation thread: ShowLoader and HideLoader set it false and then
    /// Join, so the loop has ended before they go on.
    /// </summary>
    private bool _thread_infinite_loader_run = false;

    public UI_base_calibration()
    {
        // Toute les variables sont declarée dans le désigner
    }

    /// <summary>
    /// Creates the instance on the first call; every later call returns that same object.
    /// </summary>
    public static UI_base_calibration Instance() {
        if (_instance == null) {
            _instance = new UI_base_calibration();
        }
        
        return _instance;
    }

    /// <summary>
    /// Removing the stored handler before adding the new one leaves a single handler from here on
    /// the button, and passing the same function twice still leaves it subscribed once. The other
    /// two AddListenner_ methods follow this pattern on their own buttons.
    /// </summary>
    public void AddListenner_buttonCalibration(EventHandler<RoutedEventArgs> function)
    {
        // Supprimé l'ancienne fonction ecouteus (pour eviter le tout doublons)
        if (_callback_on_click_calibration != null) {
            // FindControl gives null when no control has this name, so a renamed button makes this
            // line throw.
            MainWindow.Instance().FindControl<Button>("Button_calibrationBase_startCalibration").Click -= _callback_on_click_calibration;
        }
        // Set callback
        MainWindow.Instance().FindControl<Button>("Button_calibrationBase_startCalibration").Click += function;
        // Backup funciton on evenet
        _callback_on_click_calibration = function;
    }

    public void AddListenner_buttonOKBottomRight(EventHandler<RoutedEventArgs> function)
    {
        // Supprimé l'ancienne fonction ecouteus (pour eviter le tout doublons)
        if (_callback_on_click_okBottomRight != null) {
            MainWindow.Instance().FindControl<Button>("button_ok_configure_base").Click -= _callback_on_click_okBottomRight;
        }
        // Set callback
        MainWindow.Instance().FindControl<Button>("button_ok_configure_base").Click += function;
        // Backup funciton on evenet
        _callback_on_click_okBottomRight = function;
    }

    public void AddListenner_buttonCheckUpdates(EventHandler<RoutedEventArgs> function)
    {
        // Supprimé l'ancienne fonction ecouteus (pour eviter le tout doublons)
        if (_callback_on_click_checkUpdates != null) {
            MainWindow.Instance().FindControl<Button>("Button_base_back_firmware_update").Click -= _callback_on_click_checkUpdates;
        }
        // Set callback
        MainWindow.Instance().FindControl<Button>("Button_base_back_firmware_update").Click += function;
        // Backup funciton on evenet
        _callback_on_click_checkUpdates = function;
    }

    public void WriteCurrentFirmwareVersion(string version)
    {
        Logger.WriteLine("[WriteCurrentFirmwareVersion] " + version);
        // With version "2.1" the text reads "Firmware (v2.1) ".
        MainWindow.Instance().FindControl<TextBlock>("Text_base_firmware_version").Text = "Firmware (v" + version + ") ";
    }

    public void WriteRealTimePosition(double X_position, double Y_position)
    {
        // double.ToString() formats with the current culture, so the decimal separator follows the
        // system settings.
        MainWindow.Instance().FindControl<TextBlock>("Text_calibrationBase_x_position").Text = "Position x : " + X_position.ToString();
        MainWindow.Instance().FindControl<TextBlock>("Text_calibrationBase_y_position").Text = "Position y : " + Y_position.ToString();
    }

    /// <summary>
    /// Maps fractions of a 200-pixel square to canvas offsets, shifted back by 5 pixels and clamped
    /// to [-5, 195]. For x_percent 0.5 the left is 200*0.5-5 = 95; for 1.2 it is 235, lowered to
    /// 195; for -0.1 it is -25, raised to -5. Here y_percent 0 puts the circle at the top edge,
    /// unlike the grip screen.
    /// </summary>
    public void MoveCircleRealtimePosition(float x_percent, float y_percent)
    {
        // Dimensions fixes:
        float left = (200 * x_percent) - 5;
        float top = (200 * y_percent) - 5;

        // Dimensions fixes:
        left = MathF.Max(left, 0 - 5);
        left = MathF.Min(left, 200 - 5);
        top = MathF.Max(top, 0 - 5);
        top = MathF.Min(top, 200 - 5);

        // Apply position
        var circle = MainWindow.Instance().FindControl<Ellipse>("circle_real_time_joystick_position");
        Canvas.SetLeft(circle, left);  // On écrit la position top & left car le parnet est un canvas
        Canvas.SetTop(circle, top);    // https://docs.avaloniaui.net/docs/guides/building-uis/use-a-panel
    }

    /// <summary>
    /// Callbacks are stored before the panel is shown, and the Cancel button is visible only when a
    /// cancel action is given, so a popup without one offers OK alone. These lines touch controls
    /// directly, so the call must come from the UI thread.
    /// </summary>
    public void ShowPopup(string title, string message, System.Action callback_on_click_ok = null, System.Action callback_on_click_cancel = null)
    {
        _callback_on_click_ok_popup = callback_on_click_ok;
        _callback_on_click_cancel_popup = callback_on_click_cancel;

        MainWindow.Instance().FindControl<TextBlock>("Text_Title_basecalibration_popup").Text = title;
        MainWindow.Instance().FindControl<TextBlock>("Text_Message_basecalibration_popup").Text = message;
        
        // Afficher ou non le boutton Cancel
        MainWindow.Instance().FindControl<Panel>("popup_calibrationBase").IsVisible = true;
        MainWindow.Instance().FindControl<Panel>("popup_calibrationBase").Opacity = 1;
        if (callback_on_click_cancel == null) {
            MainWindow.Instance().FindControl<Button>("button_cancel_popup_config_base").IsVisible = false;
        }else{
            MainWindow.Instance().FindControl<Button>("button_cancel_popup_config_base").IsVisible = true;
        }

        // Bind event on click sur OK le boutton OK
        if (!_on_click_ok_popup_event_set) {
            // Subscribed only once: the handler reads the stored callbacks at click time, so it
            // needs no rebinding when they change.
            MainWindow.Instance().FindControl<Button>("button_ok_popup_config_base").Click += On_Click_OK_popup;
            _on_click_ok_popup_event_set = true;
        }

        if (!_on_click_cancel_popup_event_set) {
            MainWindow.Instance().FindControl<Button>("button_cancel_popup_config_base").Click += On_Click_Cancel_popup;
            _on_click_cancel_popup_event_set = true;
        }
    }

    /// <summary>
    /// Hides the popup before invoking the callback, so a callback that calls ShowPopup again
    /// leaves the new popup visible.
    /// </summary>
    private void On_Click_OK_popup(object sender, RoutedEventArgs args)
    {
        // Cacher le popup
        MainWindow.Instance().FindControl<Panel>("popup_calibrationBase").IsVisible = false;
        MainWindow.Instance().FindControl<Panel>("popup_calibrationBase").Opacity = 0;

        // Call the callback
        _callback_on_click_ok_popup?.Invoke();
    }

    /// <summary>
    /// Same order as OK: hide first, then run the cancel action if one was stored.
    /// </summary>
    private void On_Click_Cancel_popup(object sender, RoutedEventArgs args)
    {
        // Cacher le popup
        MainWindow.Instance().FindControl<Panel>("popup_calibrationBase").IsVisible = false;
        MainWindow.Instance().FindControl<Panel>("popup_calibrationBase").Opacity = 0;

        // Call the callback
        _callback_on_click_cancel_popup?.Invoke();
    }

    /// <summary>
    /// Resets the line to an empty span (0, 0), shows the panel, and stops any earlier animation
    /// thread before deciding whether to start a new one.
    /// </summary>
    public void ShowLoader(string title, string message, bool infinite_loader)
    {
        MainWindow.Instance().FindControl<TextBlock>("Text_Title_basecalibration_loader").Text = title;
        MainWindow.Instance().FindControl<TextBlock>("Text_Message_basecalibration_loader").Text = message;

        // Line loading
        Line line = MainWindow.Instance().FindControl<Line>("Line_loading_base");
        CanvasHelper.UpdateLineAsLoader(line, 0, 0);

        // Drawer pour faire progresser la ligne
        MainWindow.Instance().FindControl<Panel>("loader_base").IsVisible = true;
        MainWindow.Instance().FindControl<Panel>("loader_base").Opacity = 1;


        // Check si thread current est déja en marche
        if (_thread_infinite_loader != null) {
            // Clearing the flag lets the old loop exit after at most one 10 ms sleep, and Join
            // waits for it, so the old loop has ended before a new thread starts. Joining a thread
            // that has already finished returns at once, and the field keeps that finished thread
            // between calls.
            _thread_infinite_loader_run = false;
            _thread_infinite_loader.Join();
        }

        if (infinite_loader) {
            _thread_infinite_loader_run = true;
            // The thread uses the line looked up above but only changes it through
            // Dispatcher.UIThread.InvokeAsync, which queues the work on the UI thread without
            // waiting for it.
            _thread_infinite_loader = new Thread(() => {
                Logger.WriteLine_Red("[UI BASE] START infinite loading");
                System.Diagnostics.Stopwatch stopwatch = new System.Diagnostics.Stopwatch();
                stopwatch.Start();

                int time_step = 300;
                Logger.WriteLine("Start infinite loading");
                while (_thread_infinite_loader_run) {
                    // One cycle lasts 2*time_step = 600 ms, and ratio runs from 0 up to just under
                    // 2. Below 1 the line grows from 0 to 250*ratio; above 1 its start moves from
                    // 250*(ratio-1) toward 250 while its end stays at 250. At 150 ms ratio is 0.5
                    // and the line spans 0 to 125; at 450 ms ratio is 1.5 and it spans 125 to 250.
                    float elapsed = stopwatch.ElapsedMilliseconds % (2 * time_step);
                    float ratio = elapsed / time_step;
                    Dispatcher.UIThread.InvokeAsync(() => {
                        if (ratio > 1) {
                            CanvasHelper.UpdateLineAsLoader(line, (int)(250 * (ratio - 1)), 250);
                        }else{
                            CanvasHelper.UpdateLineAsLoader(line, 0, (int)(250 * (ratio)));
                        }
                    });

                    // The 10 ms pause limits updates to roughly 100 per second and bounds how long
                    // the Join in ShowLoader or HideLoader waits.
                    Thread.Sleep(10);
                }
                Logger.WriteLine("Stop infinite loading");
                Logger.WriteLine_Red("[UI BASE] STOP infinite loading");
            });
            _thread_infinite_loader.Start();
        }
    }

    /// <summary>
    /// Stops and waits for the animation thread first, so its loop has ended before the panel is
    /// hidden.
    /// </summary>
    public void HideLoader()
    {
        // Stop loader animation
        if (_thread_infinite_loader != null) {
            _thread_infinite_loader_run = false;
            _thread_infinite_loader.Join();
        }

        MainWindow.Instance().FindControl<Panel>("loader_base").Opacity = 0;

        // Hide panel
        MainWindow.Instance().FindControl<Panel>("loader_base").IsVisible = false;
        
    }

    /// <summary>
    /// Queues the update on the UI thread instead of touching controls directly, so a worker thread
    /// can report progress. percent01 is scaled to 250: 0.4 draws the line from 0 to 100.
    /// </summary>
    public void LoaderSetProgression(string message, float percent01)
    {
        // Appele depuis un autre thread
        Dispatcher.UIThread.InvokeAsync(() => {
            MainWindow.Instance().FindControl<TextBlock>("Text_Message_basecalibration_loader").Text = message;
            // Line loading
            Line line = MainWindow.Instance().FindControl<Line>("Line_loading_base");
            CanvasHelper.UpdateLineAsLoader(line, 0, (int)(250 * percent01));
        });
    }



    // UX Calibration 1 2 3
    public void ClearCalibrationLoaders_123()
    {
        // Canvas
        Canvas loader1 = MainWindow.Instance().FindControl<Canvas>("canvas_icon_base_calibration_step_1");
        Canvas loader2 = MainWindow.Instance().FindControl<Canvas>("canvas_icon_base_calibration_step_2");
        Canvas loader3 = MainWindow.Instance().FindControl<Canvas>("canvas_icon_base_calibration_step_3");

        // Clear les canvas
        CanvasHelper.ClearCanvas(loader1);
        CanvasHelper.ClearCanvas(loader2);
        CanvasHelper.ClearCanvas(loader3);
    }

    /// <summary>
    /// Clears the three step icons, then draws the same light grey point in each as the starting
    /// state for the SetCalibrationLoader_ methods.
    /// </summary>
    public void InitCalibrationLoaders_123()
    {
        // Canvas
        Canvas loader1 = MainWindow.Instance().FindControl<Canvas>("canvas_icon_base_calibration_step_1");
        Canvas loader2 = MainWindow.Instance().FindControl<Canvas>("canvas_icon_base_calibration_step_2");
        Canvas loader3 = MainWindow.Instance().FindControl<Canvas>("canvas_icon_base_calibration_step_3");

        // Clear les canvas
        CanvasHelper.ClearCanvas(loader1);
        CanvasHelper.ClearCanvas(loader2);
        CanvasHelper.ClearCanvas(loader3);

        // Ajouter les cercles transparent
        CanvasHelper.AddPoint(loader1, 15, 15, 30, CanvasHelper._LightGray);
        CanvasHelper.AddPoint(loader2, 15, 15, 30, CanvasHelper._LightGray);
        CanvasHelper.AddPoint(loader3, 15, 15, 30, CanvasHelper._LightGray);
    }

    /// <summary>
    /// Any value other than 1, 2 or 3 changes nothing. Each marked step is drawn at full
    /// progression in red and gets no check, because error is true.
    /// </summary>
    public void SetCalibrationLoaderErrors(int from_index)
    {
        // step index 1 2 ou 3 ( l'index du step courant )
        // Si current step == 1 alors 123 en rouge
        // Si current step == 2 alors 23 en rouge
        // Si current step == 3 alors 3 en rouge

        if (from_index == 1) {
            SetCalibrationLoader_1(1.0f, false, true);
            SetCalibrationLoader_2(1.0f, false, true);
            SetCalibrationLoader_3(1.0f, false, true);
        }
        else if(from_index == 2) {
            SetCalibrationLoader_2(1.0f, false, true);
            SetCalibrationLoader_3(1.0f, false, true);
        }
        else if(from_index == 3) {
            SetCalibrationLoader_3(1.0f, false, true);
        }
    }

    /// <summary>
    /// Draws progression_01 in green, or in red when error is set; the check mark appears only when
    /// check is true and error is false. Nothing here clears the canvas first;
    /// ClearCalibrationLoaders_123 or InitCalibrationLoaders_123 does that. Steps 2 and 3 work the
    /// same on their own canvases.
    /// </summary>
    public void SetCalibrationLoader_1(float progression_01, bool check = false, bool error = false)
    {
        // Canvas
        Canvas loader1 = MainWindow.Instance().FindControl<Canvas>("canvas_icon_base_calibration_step_1");
        SolidColorBrush color = error == false ? CanvasHelper._Green : CanvasHelper._Red;
        CanvasHelper.AddFillCircle(loader1, progression_01, 15, color, true);
        if (check && !error) {
            CanvasHelper.AddCheck(loader1, 15, 4, 15, 15, CanvasHelper._White, false);
        }
    }

    public void SetCalibrationLoader_2(float progression_01, bool check = false, bool error = false)
    {
        // Canvas
        Canvas loader2 = MainWindow.Instance().FindControl<Canvas>("canvas_icon_base_calibration_step_2");
        SolidColorBrush color = error == false ? CanvasHelper._Green : CanvasHelper._Red;
        CanvasHelper.AddFillCircle(loader2, progression_01, 15, color, true);
        if (check && !error) {
            CanvasHelper.AddCheck(loader2, 15, 4, 15, 15, CanvasHelper._White, false);
        }
    }

    public void SetCalibrationLoader_3(float progression_01, bool check = false, bool error = false)
    {
        // Canvas
        Canvas loader3 = MainWindow.Instance().FindControl<Canvas>("canvas_icon_base_calibration_step_3");
        SolidColorBrush color = error == false ? CanvasHelper._Green : CanvasHelper._Red;
        CanvasHelper.AddFillCircle(loader3, progression_01, 15, color, true);
        if (check && !error) {
            CanvasHelper.AddCheck(loader3, 15, 4, 15, 15, CanvasHelper._White, false);
        }
    }
}
