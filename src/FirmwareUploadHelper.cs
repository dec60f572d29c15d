/*
 * Flashes a firmware file to a device's serial port on a background thread through the
 * ArduinoUploader library, with the model fixed to Micro. The class gives itself to the uploader
 * as both logger and progress sink, so the library's Report calls reach the progress callback and
 * its Error calls reach the error callback stored by the latest UploadFirmware call. The done
 * callback runs on the upload thread. A separate static method compares dotted version strings.
 */
using Avalonia.Interactivity;
using System;
using System.Threading;
using ArduinoUploader;
using ArduinoUploader.Hardware;
using System.Diagnostics;


public class FirmwareUploadHelper : IArduinoUploaderLogger, IProgress<double>
{
    /// <summary>
    /// Gates Info, Debug and Trace only; Warn and Error always log.
    /// </summary>
    private bool PRINT_LOG = false;

    /// <summary>
    /// Kept in fields because the uploader reaches them through the interface methods; a second
    /// upload overwrites them.
    /// </summary>
    private Action<float> _callback_onProgress;
    private Action _callback_onError;
    public FirmwareUploadHelper()
    {

    }


    public void UploadFirmware(Zalvotra.USB_device device,string file_path, Action<float> callback_onProgress, Action<bool> callback_onDone, Action callback_onError)
    {
        _callback_onProgress = callback_onProgress;
        _callback_onError = callback_onError;

        var opt = new ArduinoSketchUploaderOptions
        {
            FileName = file_path,
            PortName = device.Get_COMPort(),
            ArduinoModel = ArduinoModel.Micro

        };

        var uploader = new ArduinoSketchUploader(opt, this, this);
        // UploadFirmware returns right after starting this thread; completion arrives only through
        // callback_onDone.
        var ThreadFirmware = new Thread(() =>
        {
            Logger.WriteLine_Red("[FIRMWARE UPLOAD] START uploading firmware");
            // Done is reported as true when UploadSketch returns and as false when it throws.
            bool success = true;
            try
            {
                uploader.UploadSketch();
            }
            catch (Exception)
            {
                // The uploader has already given the failure to Error.
                success = false;
            }
            callback_onDone?.Invoke(success);
            Logger.WriteLine_Red("[FIRMWARE UPLOAD] STOP uploading firmware");
        });

        ThreadFirmware.Start();


    }


    /// <summary>
    /// Logs only the message, not the exception, then signals the error callback.
    /// </summary>
    public void Error(string message, Exception exception)
    {
        Logger.WriteLine("Error : " + message);
        _callback_onError?.Invoke();
    }

    public void Warn(string message)
    {
        Logger.WriteLine("Warning : " + message);
    }
    public void Info(string message)
    {

        if (PRINT_LOG == false)
        {
            return;
        }
        Logger.WriteLine("Info : " + message);
    }
    public void Debug(string message)
    {
        if (PRINT_LOG == false)
        {
            return;
        }
        Logger.WriteLine("Debug : " + message);
    }
    public void Trace(string message)
    {
        if (PRINT_LOG == false)
        {
            return;
        }
        Logger.WriteLine("Trace : " + message);
    }

    public void Report(double value)
    {
        // Value is a ratio from 0 to 1; 0.456 logs "45%" and passes 0.456 on.
        Logger.WriteLine("Progression : " + ( (int)(value * 100)).ToString()+"%");
        _callback_onProgress?.Invoke((float)value);
    }


    /// <summary>
    /// Returns false if either string is empty, and true if either fails to parse. Otherwise parts
    /// compare as numbers, so "1.2.3" is less than "1.10".
    /// </summary>
    public static bool IsVersionLessThan(string current_version, string latest_version)
    {
        if (string.IsNullOrEmpty(current_version) || string.IsNullOrEmpty(latest_version))
        {
            return false;
        }

        try
        {
            var currentVer = new Version(current_version);
            var latestVer = new Version(latest_version);

            return currentVer < latestVer;
        }
        catch (Exception ex)
        {
            Logger.WriteLine("IsVersionLessThan : " + ex);
            return true;
        }
        
    }
}
