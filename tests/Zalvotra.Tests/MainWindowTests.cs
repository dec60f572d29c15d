using System;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Xunit;

namespace Zalvotra.Tests;

public class MainWindowTests
{
    // Nothing listens there: the software update check finds no server.
    private const string NO_SERVER = "http://127.0.0.1:9";

    [AvaloniaFact]
    public void Start_ShowsVersionWithNothingPluggedIn()
    {
        using var window = new AppWindow(NO_SERVER);
        // Pumps the UI queue for half a second so the startup device search and the failed update
        // check have run before anything is asserted.
        AppWindow.Wait(500);

        Assert.Equal("Version : 0.1", window.Text("txt_software_version"));
        foreach (var device in new[] { "base", "grip", "throttle" })
        {
            Assert.True(window.Shown("usb_off_" + device));
            Assert.False(window.Shown("usb_on_" + device));
        }
        Assert.Empty(window.Get<ComboBox>("combo_base").Items);
        Assert.Empty(window.Get<ComboBox>("combo_throttle").Items);
        Assert.False(window.Shown("popup_main_menu"));
    }

    [AvaloniaFact]
    public void SoftwareUpdate_NewerVersion_UpdateOpensTheDownloadInTheBrowser()
    {
        // The window derives the download address from the same base URL as version.json, so the
        // expected argument is server.Url + "/software/win-x64/" + filename.
        using var server = new TestServer();
        server.Add("/software/win-x64/version.json", "{\"version\": \"0.2\", \"filename\": \"setup-0.2.exe\"}");
        // Created before the window, so the window starts this fake xdg-open instead of a real
        // browser.
        using var xdg_open = new RecordingProgram("xdg-open");
        using var window = new AppWindow(server.Url);

        // Asserted with no wait, so the popup is expected as soon as the window is shown.
        Assert.True(window.Shown("popup_main_menu"));
        Assert.Equal("New update found !", window.Text("Text_Title_main_popup"));
        window.Click("button_ok_main_popup");
        Assert.False(window.Shown("popup_main_menu"));
        Assert.Equal(server.Url + "/software/win-x64/setup-0.2.exe", xdg_open.Arguments());
    }

    [AvaloniaFact]
    public void WindowsCalibration_StartsTheGameControllersPanel()
    {
        using var joy_cpl = new RecordingProgram("joy.cpl");
        using var window = new AppWindow(NO_SERVER);

        window.Click("button_windows_calibration");

        // The panel is started with no arguments: the fake program's echo writes only a newline,
        // which Arguments trims to "".
        Assert.Equal("", joy_cpl.Arguments());
    }

    /// <summary>
    /// A matching version, a missing version field and a JSON null must all leave the popup hidden.
    /// </summary>
    [AvaloniaTheory]
    [InlineData("{\"version\": \"0.1\", \"filename\": \"setup-0.1.exe\"}")]
    [InlineData("{\"filename\": \"setup.exe\"}")]
    [InlineData("null")]
    public void SoftwareUpdate_SameVersionOrNoVersion_NoPopup(string version_json)
    {
        using var server = new TestServer();
        server.Add("/software/win-x64/version.json", version_json);

        using var window = new AppWindow(server.Url);

        Assert.False(window.Shown("popup_main_menu"));
    }

    [AvaloniaFact]
    public void PluggedBases_AreListedWithTheGripOfTheSelectedOne()
    {
        using var window = new AppWindow(NO_SERVER);
        var combo = window.Get<ComboBox>("combo_base");

        // The "--grip" option makes the script report a grip attached to this base.
        using (var with_grip = new BaseDevice("--grip"))
        {
            AppWindow.WaitFor(() => combo.Items.Count == 1 && window.Shown("usb_on_base"));
            Assert.True(window.Shown("usb_on_grip"));

            using (var without_grip = new BaseDevice())
            {
                AppWindow.WaitFor(() => combo.Items.Count == 2);
                // The grip icon follows the base the user picks
                combo.SelectedItem = combo.Items.First(item => item.ToString() == "[" + without_grip.Path + "]");
                Assert.True(window.Shown("usb_off_grip"));
                combo.SelectedItem = combo.Items.First(item => item.ToString() == "[" + with_grip.Path + "]");
                Assert.True(window.Shown("usb_on_grip"));
            }
            // Disposing the inner device unplugs it, so the list drops back to the base with the
            // grip.
            AppWindow.WaitFor(() => combo.Items.Count == 1);

            // Unplugging the grip
            with_grip.Send("grip off");
            AppWindow.WaitFor(() => window.Shown("usb_off_grip"));
        }

        // Leaving the outer block unplugs the last base, so the list empties and the base icon
        // turns off.
        AppWindow.WaitFor(() => combo.Items.Count == 0 && window.Shown("usb_off_base"));
    }

    [AvaloniaFact]
    public void ConfigureButtons_WithoutTheirDevice_StayOnTheMainScreen()
    {
        using var window = new AppWindow(NO_SERVER);
        // With nothing plugged, each configure button leaves the main screen visible.
        foreach (var button in new[] { "button_configure_base", "button_configure_grip", "button_configure_throttle" })
        {
            window.Click(button);
            Assert.True(window.Shown("Container_main"));
        }

        using var device = new BaseDevice();
        using var other = new BaseDevice();
        var combo = window.Get<ComboBox>("combo_base");
        AppWindow.WaitFor(() => combo.Items.Count == 2);
        combo.SelectedItem = combo.Items.First(item => item.ToString() == "[" + device.Path + "]");
        // The selected base was started without "--grip", so configuring the grip must not open
        // its calibration screen.
        window.Click("button_configure_grip");

        Assert.True(window.Shown("Container_main"));
        Assert.False(window.Shown("Container_calibrationGrip"));
        // The other base is still watched for its grip
        combo.SelectedItem = combo.Items.First(item => item.ToString() == "[" + other.Path + "]");
        // The grip is plugged into the newly selected base only after selection, so the icon can
        // turn on only if that base is still being read.
        other.Send("grip on");
        AppWindow.WaitFor(() => window.Shown("usb_on_grip"));
    }
}
