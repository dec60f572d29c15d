// STAND-IN for the ArduinoUploader library, which NuGet does not serve: only the members that
// FirmwareUploadHelper calls. It reads an Intel HEX file, makes the 1200-baud touch that restarts an
// Arduino Micro into its bootloader, then writes the image with AVR109 block writes.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Threading;
using ArduinoUploader.Hardware;

namespace ArduinoUploader.Hardware
{
    public enum ArduinoModel
    {
        /// <summary>
        /// This stub declares only Micro, and UploadSketch never reads the model: it always takes
        /// the Micro's 1200-baud restart and AVR109 path. The library's enum also names other
        /// boards, such as the Uno R3 and the Mega 2560, each uploaded with its own bootloader
        /// protocol.
        /// </summary>
        Micro
    }
}

namespace ArduinoUploader
{
    public interface IArduinoUploaderLogger
    {
        void Error(string message, Exception exception);
        void Info(string message);
    }

    public class ArduinoSketchUploaderOptions
    {
        public string FileName { get; set; }
        public string PortName { get; set; }
        public ArduinoModel ArduinoModel { get; set; }
    }

    public class ArduinoSketchUploader
    {
        private const int PAGE_SIZE = 128;
        private const int BOOTLOADER_BAUDRATE = 57600;

        private readonly ArduinoSketchUploaderOptions _options;
        private readonly IArduinoUploaderLogger _logger;
        private readonly IProgress<double> _progress;

        public ArduinoSketchUploader(ArduinoSketchUploaderOptions options, IArduinoUploaderLogger logger = null, IProgress<double> progress = null)
        {
            _options = options;
            _logger = logger;
            _progress = progress;
        }

        /// <summary>
        /// A failure is given to the logger's Error, then thrown.
        /// </summary>
        public void UploadSketch()
        {
            try
            {
                byte[] image = ReadIntelHex(File.ReadAllLines(_options.FileName));
                _logger?.Info("Image of " + image.Length + " bytes read from " + _options.FileName);

                // Opening the port at 1200 baud and closing it restarts the Micro into its bootloader.
                using (var touch = new SerialPort(_options.PortName, 1200))
                {
                    touch.Open();
                    touch.Close();
                }
                Thread.Sleep(500);

                using (var port = new SerialPort(_options.PortName, BOOTLOADER_BAUDRATE))
                {
                    port.ReadTimeout = 1000;
                    port.WriteTimeout = 1000;
                    port.Open();
                    Command(port, new byte[] { (byte)'P' });
                    for (int address = 0; address < image.Length; address += PAGE_SIZE)
                    {
                        int size = Math.Min(PAGE_SIZE, image.Length - address);
                        int word = address / 2;
                        Command(port, new byte[] { (byte)'A', (byte)(word >> 8), (byte)word });
                        byte[] block = new byte[4 + size];
                        block[0] = (byte)'B';
                        block[1] = (byte)(size >> 8);
                        block[2] = (byte)size;
                        block[3] = (byte)'F';
                        Array.Copy(image, address, block, 4, size);
                        Command(port, block);
                        _progress?.Report((double)(address + size) / image.Length);
                    }
                    Command(port, new byte[] { (byte)'L' });
                    Command(port, new byte[] { (byte)'E' });
                    port.Close();
                }
                _logger?.Info("Upload done");
            }
            catch (Exception e)
            {
                _logger?.Error(e.Message, e);
                throw;
            }
        }

        private static void Command(SerialPort port, byte[] command)
        {
            port.Write(command, 0, command.Length);
            int answer = port.ReadByte();
            if (answer != '\r')
            {
                throw new IOException("Bootloader answered " + answer + " to '" + (char)command[0] + "'");
            }
        }

        /// <summary>
        /// Data (00) and end (01) records, each checked against its checksum; the image starts at
        /// address 0 and its gaps are 0xFF, as erased flash.
        /// </summary>
        public static byte[] ReadIntelHex(string[] lines)
        {
            var image = new List<byte>();
            for (int n = 0; n < lines.Length; n++)
            {
                string line = lines[n].Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                if (line[0] != ':' || line.Length < 11 || line.Length % 2 == 0)
                {
                    throw new FormatException("Intel HEX line " + (n + 1) + " is not a record");
                }
                byte[] record = Convert.FromHexString(line.Substring(1));
                byte sum = 0;
                foreach (byte b in record)
                {
                    sum += b;
                }
                if (sum != 0 || record.Length != record[0] + 5)
                {
                    throw new FormatException("Intel HEX line " + (n + 1) + " has a bad checksum or length");
                }
                int address = record[1] << 8 | record[2];
                if (record[3] == 0x01)
                {
                    return image.ToArray();
                }
                if (record[3] != 0x00)
                {
                    throw new FormatException("Intel HEX line " + (n + 1) + ": record type " + record[3] + " is not supported");
                }
                while (image.Count < address + record[0])
                {
                    image.Add(0xFF);
                }
                for (int i = 0; i < record[0]; i++)
                {
                    image[address + i] = record[4 + i];
                }
            }
            throw new FormatException("Intel HEX file has no end record");
        }
    }
}
