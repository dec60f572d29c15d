using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Xunit;

namespace Zalvotra.Tests;

public class CalibrationTests
{
    private const string NO_SERVER = "http://127.0.0.1:9";

    /// <summary>
    /// Opens a screen, moves the stick through its range then rests it, and returns what the
    /// calibration wrote to the device.
    /// </summary>
    private static string[] Calibrate(AppWindow window, BaseDevice device, string configure_button, string start_button, string[] expected_order)
    {
        AppWindow.WaitFor(() => window.Get<ComboBox>("combo_base").Items.Count == 1);
        window.Click(configure_button);
        device.Send("move");
        window.Click(start_button);
        // The range is read for 12 s, the rest position from 16 s to 18 s
        AppWindow.Wait(8000);
        device.Send("rest");
        AppWindow.WaitFor(() => device.Output.Count(line => expected_order.Any(line.StartsWith)) == 4, 20000);
        return device.Output.Where(line => expected_order.Any(line.StartsWith)).ToArray();
    }

    [AvaloniaFact]
    public void BaseCalibration_WritesTheRangeCenteredOnTheRest()
    {
        using var window = new AppWindow(NO_SERVER);
        using var device = new BaseDevice("--base-range", "1000", "3000", "--base-rest", "2100", "--firmware", "1.3");

        var written = Calibrate(window, device, "button_configure_base", "Button_calibrationBase_startCalibration", new[] { "B C5", "B C6", "B C7", "B C8" });

        Assert.Equal("Firmware (v1.3) ", window.Text("Text_base_firmware_version"));
        // middle of 1000..3000 is 2000, the rest 2100: the range moves by 100
        Assert.Equal(new[] { "B C5 1100", "B C7 3100", "B C6 1100", "B C8 3100" }, written);

        window.Click("button_ok_configure_base");
        Assert.True(window.Shown("Container_main"));
        Assert.False(window.Shown("Container_calibrationBase"));
        Assert.Single(window.Get<ComboBox>("combo_base").Items);
    }

    [AvaloniaFact]
    public void GripCalibration_WritesTheRangeCenteredOnTheRest()
    {
        using var window = new AppWindow(NO_SERVER);
        using var device = new BaseDevice("--grip", "--grip-range", "200", "800", "--grip-rest", "520");

        var written = Calibrate(window, device, "button_configure_grip", "Button_calibrationGrip_startCalibration", new[] { "G C5", "G C6", "G C7", "G C8" });

        // middle of 200..800 is 500, the rest 520: the range moves by 20
        Assert.Equal(new[] { "G C5 220", "G C7 820", "G C6 220", "G C8 820" }, written);

        window.Click("button_ok_configure_grip");
        Assert.True(window.Shown("Container_main"));
        Assert.False(window.Shown("Container_calibrationGrip"));
        Assert.Single(window.Get<ComboBox>("combo_base").Items);
    }

    [AvaloniaFact]
    public void GripCalibration_LeftAtOnce_StopsItsThreads()
    {
        using var window = new AppWindow(NO_SERVER);
        var grip = new USB_device_grip(new USB_device_base(Path.Combine(TestApp.Temp, "no-port"), "VID_2341&PID_8037"));
        // Destroy must not wait for ever: after 5 s its wait is interrupted, and the test fails
        var ui_thread = Thread.CurrentThread;
        using var stopped = new ManualResetEventSlim();
        Task.Run(() => { if (!stopped.Wait(5000)) ui_thread.Interrupt(); });

        grip.StartUpdatingUIRealTime();
        window.Click("Button_calibrationGrip_startCalibration");
        grip.Destroy();
        stopped.Set();
    }
}
