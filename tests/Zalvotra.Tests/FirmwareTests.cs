/*
 * Tests the firmware update end to end. A test server publishes version.json and a firmware file,
 * a BaseDevice reports firmware 1.0, and the base calibration screen is driven through each popup
 * until a valid zip leaves the device's flash equal to the generated bytes. A second test gives
 * the uploader a hex file whose first checksum is wrong and expects the done callback to report
 * failure.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Xunit;

namespace Zalvotra.Tests;

public class FirmwareTests
{
    /// <summary>
    /// 300 bytes from i*7+3, each kept to its low byte: 3, 10, 17, and at i=40, 283 wraps to 27.
    /// </summary>
    private static readonly byte[] FIRMWARE = Enumerable.Range(0, 300).Select(i => (byte)(i * 7 + 3)).ToArray();

    /// <summary>
    /// Intel HEX of the data: 16-byte data records and the end record.
    /// </summary>
    private static string IntelHex(byte[] data)
    {
        var hex = new StringBuilder();
        // 300 bytes make 19 records: 18 of 16 bytes and a last one of 12 bytes at address 288.
        for (int address = 0; address < data.Length; address += 16)
        {
            // Each record is the length, the address high byte, the address low byte and type 0
            // (data), followed by the data. Address 288 gives the bytes 1 and 32.
            byte[] record = new byte[] { (byte)Math.Min(16, data.Length - address), (byte)(address >> 8), (byte)address, 0 }
                .Concat(data.Skip(address).Take(16)).ToArray();
            // The checksum is the low byte of minus the sum, so a record and its checksum add up
            // to 0 modulo 256, which is the rule ReadIntelHex checks.
            byte checksum = (byte)-record.Sum(b => b);
            hex.Append(':').Append(Convert.ToHexString(record)).Append(checksum.ToString("X2")).Append("\r\n");
        }
        return hex.Append(":00000001FF\r\n").ToString();
    }

    private static byte[] Zip(string name, string text)
    {
        var zip = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed. The archive must
        // be disposed before ToArray so that its central directory is written.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        using (var writer = new StreamWriter(archive.CreateEntry(name).Open()))
        {
            writer.Write(text);
        }
        return zip.ToArray();
    }

    /// <summary>
    /// Clicks the firmware update button of the base calibration screen and answers the popup that
    /// offers a new firmware; returns the message of the popup that ends it. The screen's popups
    /// bind their buttons once, to the first window that shows them: one window serves them all.
    /// </summary>
    private static string CheckUpdate(AppWindow window)
    {
        window.Click("Button_base_back_firmware_update");
        AppWindow.WaitFor(() => window.Shown("popup_calibrationBase"));
        if (window.Text("Text_Title_basecalibration_popup") == "New firmware found !")
        {
            window.Click("button_ok_popup_config_base");
            // OK starts the download and upload, so the closing popup can take much longer, and 20
            // s is allowed.
            AppWindow.WaitFor(() => window.Shown("popup_calibrationBase"), 20000);
        }
        string message = window.Text("Text_Message_basecalibration_popup");
        window.Click("button_ok_popup_config_base");
        return message;
    }

    [AvaloniaFact]
    public void FirmwareUpdate_WritesTheHexOfTheZipToTheBase()
    {
        using var server = new TestServer();
        using var device = new BaseDevice("--firmware", "1.0");
        using var window = new AppWindow(server.Url);
        var combo = window.Get<ComboBox>("combo_base");
        AppWindow.WaitFor(() => combo.Items.Count == 1);
        window.Click("button_configure_base");

        // The server has no version.json yet.
        Assert.Equal("The latest firmware version could not be read.", CheckUpdate(window));

        server.Add("/firmware/version.json", "{\"version\": \"1.0\", \"filename\": \"firmware-1.0.zip\"}");
        Assert.Equal("The firmware (v1.0) is up to date.", CheckUpdate(window));

        server.Add("/firmware/version.json", "{\"version\": \"1.1\", \"filename\": \"firmware-1.1.zip\"}");
        server.Files["/firmware/firmware-1.1.zip"] = Zip("readme.txt", IntelHex(FIRMWARE));
        // A zip without a firmware.hex entry is expected to fail, return to the main screen and
        // leave no flash file.
        Assert.Equal("The firmware update failed.", CheckUpdate(window));
        Assert.True(window.Shown("Container_main"));
        Assert.False(File.Exists(device.Flash));

        // Each update ends on the main screen, so the base must be listed again before its screen
        // is reopened.
        AppWindow.WaitFor(() => combo.Items.Count == 1);
        window.Click("button_configure_base");
        server.Files["/firmware/firmware-1.1.zip"] = Encoding.UTF8.GetBytes(IntelHex(FIRMWARE));
        Assert.Equal("The firmware update failed.", CheckUpdate(window));

        AppWindow.WaitFor(() => combo.Items.Count == 1);
        window.Click("button_configure_base");
        server.Files["/firmware/firmware-1.1.zip"] = Zip("firmware.hex", IntelHex(FIRMWARE));
        Assert.Equal("The firmware has been updated.", CheckUpdate(window));
        Assert.False(window.Shown("loader_base"));
        Assert.Equal(FIRMWARE, File.ReadAllBytes(device.Flash));

        // The base is found again on the main screen, speaking its text protocol
        Assert.True(window.Shown("Container_main"));
        Assert.Single(combo.Items);
    }

    [Fact]
    public void Upload_HexWithABadChecksum_IsReportedFailed()
    {
        string hex = IntelHex(FIRMWARE);
        string path = Path.Combine(TestApp.Temp, "bad.hex");
        // The first record's checksum no longer fits its data
        File.WriteAllText(path, hex.Substring(0, 41) + (hex[41] == '0' ? '1' : '0') + hex.Substring(42));
        var done = new System.Threading.ManualResetEventSlim();
        bool success = true;

        // The port name points at nothing. The failure is expected through the done callback
        // within 5 s, not as an exception.
        new FirmwareUploadHelper().UploadFirmware(new USB_device(Path.Combine(TestApp.Temp, "no-port"), "VID_2341&PID_8037"), path,
            null, (bool result) => { success = result; done.Set(); }, null);

        Assert.True(done.Wait(5000));
        Assert.False(success);
    }
}
