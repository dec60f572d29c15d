/*
 * Network helpers: a blocking GET that parses a flat JSON object into string pairs, an
 * asynchronous zip download that pulls firmware.hex out in memory, and a call that passes a URL to
 * the OS shell. DownloadFirmware wires its WebClient events before starting: progress goes out as
 * a ratio, and on completion the payload goes through unZip, which fills parallel name and data
 * arrays that are then searched by exact name. Every DownloadFirmware outcome after the start
 * arrives through the completion event rather than a return value.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Http;
public class HttpHelper
{
    
    /// <summary>
    /// Blocks on .Result for both the request and the body. Returns true with the parsed pairs only
    /// on a success status; if the request or deserialization throws, result stays an empty
    /// dictionary and false is returned.
    /// </summary>
    public static bool ReadJsonUrl(string url,out Dictionary<string, string> result)
    {
        result = new Dictionary<string, string>();
        using (HttpClient client = new HttpClient())
        {
            try
            {
                HttpResponseMessage response = client.GetAsync(url).Result;
                if (response.IsSuccessStatusCode)
                {
                    string json = response.Content.ReadAsStringAsync().Result;
                    result = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
                    return true;
                }
                else
                {
                    Logger.WriteLine("[ReadJsonUrl] Failed to fetch data. Status code: " + response.StatusCode);
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine("[ReadJsonUrl] Error: " + ex.Message);
                return false;
            }
        }
    }
    /// <summary>
    /// Downloads a zip asynchronously and hands the firmware.hex bytes to callback_onDone. A
    /// network or HTTP error passes an empty array to onDone. onError fires when the payload is not
    /// a zip, the archive lacks firmware.hex or the request cannot start.
    /// </summary>
    public static void DownloadFirmware(string url,
        Action<float> callback_onProgress,
        Action<byte[]> callback_onDone,
        Action callback_onError)
    {


        // Times the whole download for the success log line.
        Stopwatch time = new Stopwatch();
        time.Start();
        WebClient client = new WebClient();
        Uri uri = new Uri(url);

        client.DownloadProgressChanged += (object sender, DownloadProgressChangedEventArgs e) =>
        {
            // Gives a ratio from 0 to 1. For example, 512 of 2048 bytes reports 0.25. Without a
            // content length (total -1) no ratio is reported.
            float progression = e.BytesReceived;
            float total = e.TotalBytesToReceive;

            if (total > 0)
            {
                callback_onProgress?.Invoke(progression / total);
            }
        };


        client.DownloadDataCompleted += (object sender, DownloadDataCompletedEventArgs e) =>
        {
            // The client is disposed first, since this event ends its use.
            client.Dispose();
            if (e.Error != null)
            {
                string res = e.Error.Message;
                // For an HTTP error response, the server's body replaces the exception message in
                // the log.
                if (e.Error is WebException webEx && webEx.Response is HttpWebResponse errorResponse)
                {
                    using (errorResponse)
                    using (StreamReader reader = new StreamReader(errorResponse.GetResponseStream()))
                    {
                        res = reader.ReadToEnd();
                    }
                }
                Logger.WriteLine("[DownloadFirmware] download : " + res);
                // Network and HTTP failures reach onDone with an empty array rather than onError,
                // so callers must check the length.
                callback_onDone?.Invoke(new byte[0]);
            }
            else
            {
                string[] files_names;
                byte[][] files_data;
                try
                {
                    // Data that is not a valid zip makes unZip throw, which is reported through
                    // onError.
                    unZip(e.Result, out files_names, out files_data);
                }
                catch (Exception ex)
                {
                    callback_onError?.Invoke();
                    Logger.WriteLine("[DownloadFirmware] unzip : " + ex.Message);
                    return;
                }

                byte[] _firmware = new byte[0];

                // The first entry whose full name is exactly "firmware.hex" wins; an entry inside
                // a folder carries its path and does not match.
                for (int i = 0; i < files_names.Length; i++)
                {
                    if (files_names[i] == "firmware.hex")
                    {
                        _firmware = files_data[i];
                        // Size is in whole kilobytes by integer division; 5000 bytes logs 4.
                        Logger.Write("[DownloadFirmware] : " + time.ElapsedMilliseconds + "ms \nize : " + (_firmware.Length / 1024));
                        callback_onDone?.Invoke(_firmware);
                        return;
                    }
                }

                // Reached only when no entry matched.
                callback_onError?.Invoke();
                Logger.WriteLine("[DownloadFirmware] firmware not found");
            }
        };

        // Only failures that happen while starting the download are caught here; later ones arrive
        // through the completion event.
        try
        {
            client.DownloadDataAsync(uri);

        }
        catch (Exception ex)
        {
            callback_onError?.Invoke();
            Logger.WriteLine("[DownloadFirmware] " + ex);

        }
    }

    /// <summary>
    /// Reads the whole archive from memory and copies each entry in 4096-byte chunks, so names[i]
    /// always pairs with data[i]; folder entries yield empty arrays.
    /// </summary>
    private static void unZip(byte[] zip, out string[] files_names, out byte[][] files_data)
    {
        List<string> names = new List<string>();
        List<byte[]> data = new List<byte[]>();
        MemoryStream zipMs = new MemoryStream(zip);
        using (ZipArchive archive = new ZipArchive(zipMs))
        {
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                using (Stream entry_stream = entry.Open()) // Open da file
                {
                    names.Add(entry.FullName);

                    MemoryStream ms = new MemoryStream();
                    byte[] b = new byte[4096];
                    int read;
                    while ((read = entry_stream.Read(b, 0, b.Length)) != 0)
                    {
                        ms.Write(b, 0, read);
                    }

                    data.Add(ms.ToArray());
                }
                
            }
        }

        files_names = names.ToArray();
        files_data = data.ToArray();
    }


    /// <summary>
    /// UseShellExecute lets the OS open the URL with its default handler; a failure is only logged.
    /// </summary>
    public static void OpenWebBrowser(string url)
    {
        Logger.WriteLine("[OpenWebBrowser] " + url);
        try
        {

            // Open the URL in the default browser
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Logger.WriteLine("[OpenWebBrowser] Error: " + ex.Message);
        }
    }
}
