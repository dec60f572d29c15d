/*
 * Drives the grip calibration screen in the same way as the base screen. Instance() hands out one
 * shared object that writes to named controls of the main window, each handler a caller gives
 * replaces the previous one on its button, and a popup runs a stored OK action after hiding
 * itself. This screen also shows the stick and main button states and flips the y axis of the
 * position marker, and it has no Cancel button and no loader. Three step icons go from cleared to
 * grey placeholders to green, checked or red fills.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;

namespace Zalvotra;

public class UI_grip_calibration {

    /// <summary>
    /// Created on the first call to Instance() and kept from then on; nothing in this class resets
    /// it.
    /// </summary>
    private static UI_grip_calibration _instance;

    // Callbacks
    private System.Action _callback_on_click_ok_popup;

    // garde en mémoire les lambda de on click (pour les remove)
    private bool _on_click_ok_popup_event_set = false;
    /// <summary>
    /// The handler last given to each AddListenner_ method, kept so the next call can unsubscribe
    /// it before adding its replacement.
    /// </summary>
    private EventHandler<RoutedEventArgs> _callback_on_click_calibration = null;
    private EventHandler<RoutedEventArgs> _callback_on_click_okBottomRight = null;

    public UI_grip_calibration()
    {
        // Toute les variables sont declarée dans le désigner
    }

    /// <summary>
    /// Creates the instance on the first call; every later call returns that same object.
    /// </summary>
    public static UI_grip_calibration Instance() {
        if (_instance == null) {
            _instance = new UI_grip_calibration();
        }
        
        return _instance;
    }

    /// <summary>
    /// Removing the stored handler before adding the new one leaves a single handler from here on
    /// the button; the OK button method below works the same way.
    /// </summary>
    public void AddListenner_buttonCalibration(EventHandler<RoutedEventArgs> function)
    {
        // Supprimé l'ancienne fonction ecouteus (pour eviter le tout doublons)
        if (_callback_on_click_calibration != null) {
            MainWindow.Instance().FindControl<Button>("Button_calibrationGrip_startCalibration").Click -= _callback_on_click_calibration;
        }
        // Set callback
        MainWindow.Instance().FindControl<Button>("Button_calibrationGrip_startCalibration").Click += function;
        // Backup funciton on evenet
        _callback_on_click_calibration = function;
    }

    public void AddListenner_buttonOKBottomRight(EventHandler<RoutedEventArgs> function)
    {
        // Supprimé l'ancienne fonction ecouteus (pour eviter le tout doublons)
        if (_callback_on_click_okBottomRight != null) {
            MainWindow.Instance().FindControl<Button>("button_ok_configure_grip").Click -= _callback_on_click_okBottomRight;
        }
        // Set callback
        MainWindow.Instance().FindControl<Button>("button_ok_configure_grip").Click += function;
        // Backup funciton on evenet
        _callback_on_click_okBottomRight = function;
    }

    public void WriteRealTimePosition(double X_position, double Y_position, bool joyClickButton, bool mainButton)
    {
        // double.ToString() formats with the current culture, so the decimal separator follows the
        // system settings.
        MainWindow.Instance().FindControl<TextBlock>("Text_calibrationGrip_x_position").Text = "Position x : " + X_position.ToString();
        MainWindow.Instance().FindControl<TextBlock>("Text_calibrationGrip_y_position").Text = "Position y : " + Y_position.ToString();

        // true is shown as "1" and false as "0".
        string joyclick = joyClickButton ? "1" : "0";
        string mainbutton = mainButton ? "1" : "0";
        MainWindow.Instance().FindControl<TextBlock>("Text_calibrationGrip_StickButton").Text = "Stick Button : " + joyclick;
        MainWindow.Instance().FindControl<TextBlock>("Text_calibrationGrip_MainButton").Text = "Main Button : " + mainbutton;
    }

    /// <summary>
    /// Same 200-pixel mapping and [-5, 195] clamp as the base screen, but y is flipped. y_percent 1
    /// gives top 200*0-5 = -5 at the top edge, 0 gives 195 at the bottom, and 0.25 gives 200*0.75-5
    /// = 145.
    /// </summary>
    public void MoveCircleRealtimePosition(float x_percent, float y_percent)
    {
        // Dimensions fixes:
        float left = (200 * x_percent) - 5;
        float top = (200 * (1 - y_percent)) - 5;

        // Dimensions fixes:
        left = MathF.Max(left, 0 - 5);
        left = MathF.Min(left, 200 - 5);
        top = MathF.Max(top, 0 - 5);
        top = MathF.Min(top, 200 - 5);

        // Apply position
        var circle = MainWindow.Instance().FindControl<Ellipse>("circle_real_time_gripStick_position");
        Canvas.SetLeft(circle, left);  // On écrit la position top & left car le parnet est un canvas
        Canvas.SetTop(circle, top);    // https://docs.avaloniaui.net/docs/guides/building-uis/use-a-panel
    }

    /// <summary>
    /// Replaces the stored OK action, so only the latest popup's action runs; a null action means
    /// OK only hides the popup.
    /// </summary>
    public void ShowPopup(string title, string message, System.Action callback_on_click_ok = null)
    {
        _callback_on_click_ok_popup = callback_on_click_ok;

        MainWindow.Instance().FindControl<TextBlock>("Text_Title_gripcalibration_popup").Text = title;
        MainWindow.Instance().FindControl<TextBlock>("Text_Message_gripcalibration_popup").Text = message;
        
        MainWindow.Instance().FindControl<Panel>("popup_calibrationGrip").IsVisible = true;
        MainWindow.Instance().FindControl<Panel>("popup_calibrationGrip").Opacity = 1;

        // Bind event on click sur OK le boutton OK
        if (!_on_click_ok_popup_event_set) {
            // The flag keeps this subscription to a single one; the handler reads the stored
            // action at click time, so repeated popups need no rebinding.
            MainWindow.Instance().FindControl<Button>("button_ok_popup_config_grip").Click += On_Click_OK_popup;
            _on_click_ok_popup_event_set = true;
        }
    }

    /// <summary>
    /// Hides the popup before invoking the callback, so a callback that calls ShowPopup again
    /// leaves the new popup visible.
    /// </summary>
    private void On_Click_OK_popup(object sender, RoutedEventArgs args)
    {
        // Cacher le popup
        MainWindow.Instance().FindControl<Panel>("popup_calibrationGrip").IsVisible = false;
        MainWindow.Instance().FindControl<Panel>("popup_calibrationGrip").Opacity = 0;

        // Call the callback
        _callback_on_click_ok_popup?.Invoke();
    }



    // UX Calibration 1 2 3
    public void ClearCalibrationLoaders_123()
    {
        // Canvas
        Canvas loader1 = MainWindow.Instance().FindControl<Canvas>("canvas_icon_grip_calibration_step_1");
        Canvas loader2 = MainWindow.Instance().FindControl<Canvas>("canvas_icon_grip_calibration_step_2");
        Canvas loader3 = MainWindow.Instance().FindControl<Canvas>("canvas_icon_grip_calibration_step_3");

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
        Canvas loader1 = MainWindow.Instance().FindControl<Canvas>("canvas_icon_grip_calibration_step_1");
        Canvas loader2 = MainWindow.Instance().FindControl<Canvas>("canvas_icon_grip_calibration_step_2");
        Canvas loader3 = MainWindow.Instance().FindControl<Canvas>("canvas_icon_grip_calibration_step_3");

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
    /// 1 marks steps 1 to 3 red, 2 marks steps 2 and 3, 3 marks step 3, and any other value changes
    /// nothing. Marked steps are drawn at full progression with no check, because error is true.
    /// </summary>
    public void SetCalibrationLoaderErrors(int from_index)
    {
        // step index 1 2 ou 3 ( l'index du step courant )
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
        Canvas loader1 = MainWindow.Instance().FindControl<Canvas>("canvas_icon_grip_calibration_step_1");
        SolidColorBrush color = error == false ? CanvasHelper._Green : CanvasHelper._Red;
        CanvasHelper.AddFillCircle(loader1, progression_01, 15, color, true);
        if (check && !error) {
            CanvasHelper.AddCheck(loader1, 15, 4, 15, 15, CanvasHelper._White, false);
        }
    }

    public void SetCalibrationLoader_2(float progression_01, bool check = false, bool error = false)
    {
        // Canvas
        Canvas loader2 = MainWindow.Instance().FindControl<Canvas>("canvas_icon_grip_calibration_step_2");
        SolidColorBrush color = error == false ? CanvasHelper._Green : CanvasHelper._Red;
        CanvasHelper.AddFillCircle(loader2, progression_01, 15, color, true);
        if (check && !error) {
            CanvasHelper.AddCheck(loader2, 15, 4, 15, 15, CanvasHelper._White, false);
        }
    }

    public void SetCalibrationLoader_3(float progression_01, bool check = false, bool error = false)
    {
        // Canvas
        Canvas loader3 = MainWindow.Instance().FindControl<Canvas>("canvas_icon_grip_calibration_step_3");
        SolidColorBrush color = error == false ? CanvasHelper._Green : CanvasHelper._Red;
        CanvasHelper.AddFillCircle(loader3, progression_01, 15, color, true);
        if (check && !error) {
            CanvasHelper.AddCheck(loader3, 15, 4, 15, 15, CanvasHelper._White, false);
        }
    }
}
