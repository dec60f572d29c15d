/*
 * Singleton that owns a single serial port to the device and runs text command-and-reply exchanges
 * over it. OpenIfNeeded opens the device's port at 115200 baud, 8N1, when no port is held, and
 * drops a port object that has closed. ExecuteCommand clears the buffers, writes the command and
 * waits on an AutoResetEvent that the DataReceived handler sets, collecting text until it ends
 * with a newline. The ExtractValue overloads check that a reply starts with ACK and take its last
 * space-separated token. OpenIfNeeded and ExecuteCommand share _locker, so those calls never
 * interleave.
 */
using System;
using System.Linq;
using System.Threading;
using System.IO.Ports;

namespace Zalvotra
{
    public class SerialPortComManager
    {


        private static SerialPortComManager _instance;
        private SerialPort _serialPort ;
        private AutoResetEvent _receiveNow;
        private object _locker;

        public static SerialPortComManager Instance()
        {
            if (_instance == null)
            {
                _instance = new SerialPortComManager();
                

            }

            return _instance;
        }

        private int BAUDRATE = 115200;
        private int TIMEOUT_MS = 1000;

        private string[] END_RESPONSE = new string[] { "\n" };

        private SerialPortComManager() 
        { 
            _locker = new object();

        }


        public bool OpenIfNeeded(USB_device usb_device)
        {

            lock (_locker)
            {

                // A port object that exists but is not open is released so the next branch
                // rebuilds it.
                if (_serialPort != null && !_serialPort.IsOpen)
                {
                    Close();

                }

                if (_serialPort == null)
                {
                    SetPort(usb_device.Get_COMPort());
                    return Open();
                }
                else
                {
                    

                    // When a port is already open, usb_device is ignored, even if it names a
                    // different port.
                    return true;
                }
            }
        }


        private void SetPort(string portName)
        {

            _serialPort = new SerialPort(portName, BAUDRATE);

            _serialPort.Parity = Parity.None;
            _serialPort.Handshake = Handshake.None;
            _serialPort.DataBits = 8;
            _serialPort.StopBits = StopBits.One;
            // RTS and DTR are driven high for the whole session.
            _serialPort.RtsEnable = true;
            _serialPort.DtrEnable = true;
            _serialPort.WriteTimeout = TIMEOUT_MS;
            _serialPort.ReadTimeout = TIMEOUT_MS;
            

        }

        private bool Open()
        {
            try
            {
                if (_serialPort != null && !_serialPort.IsOpen)
                {
                    // The event is created before opening so the handler never sees it null.
                    _receiveNow = new AutoResetEvent(false);

                    _serialPort.Open();
                    _serialPort.DataReceived += SerialPort_DataReceived;

                   
                    return true;
                }


                return true;
            }
            catch (Exception e)
            {
                
                Logger.WriteLine("[Open serial] " + e, true);
                return false;
            }

        }

        private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // Only character arrivals signal the waiting reader; end-of-file events are
                // ignored.
                if (e.EventType == SerialData.Chars)
                {
                    _receiveNow.Set();

                }
            }
            catch(Exception ex)
            {
                throw ex;
            }

        }

        public bool Close()
        {
            try
            {
                if (_serialPort != null && _serialPort.IsOpen)
                {
                    // Pending data is dropped before closing, and the field is cleared so
                    // OpenIfNeeded builds a new port.
                    _serialPort.DiscardInBuffer();
                    _serialPort.DiscardOutBuffer();
                    _serialPort.Close();
                    _serialPort = null;

                    return true;
                }
                else if(_serialPort != null && !_serialPort.IsOpen)
                {
                    _serialPort = null;
                    return true;
                }
                else
                {
                    
                    return true;
                }
                

            }
            catch(Exception ex)
            {
                Logger.WriteLine("[Close] " + ex);
                return false;
            }
        }

        public string ExecuteCommand(string cmd)
        {
            lock (_locker)
            { 
                if (_serialPort == null || _serialPort.IsOpen == false)
                {
                    // With no open port, the result is the same empty string a timeout gives.
                    return string.Empty;
                }

                try
                {
                    _serialPort.DiscardOutBuffer();
                    _serialPort.DiscardInBuffer();

                    // Clears any signal left by earlier data, so the wait only reacts to bytes
                    // that follow this command.
                    _receiveNow.Reset();

                    _serialPort.Write(cmd);

                    return ReadResponse();

                }
                catch (Exception e)
                {
                    Logger.WriteLine("[ExecuteCommand] " + e);
                    return string.Empty;
                }
            }
        }

        private string ReadResponse()
        {

            string buffer = string.Empty;
            try
            {
                // Each wait lasts up to 1000 ms for new data and restarts after every chunk, so a
                // reply that keeps arriving can take longer overall; any longer gap discards
                // everything read so far.
                do
                {
                    if (_receiveNow.WaitOne(this.TIMEOUT_MS, false))
                    {
                        buffer += _serialPort.ReadExisting();

                    }
                    else
                    {
                        buffer = string.Empty;
                        break;

                    }

                } while (!END_RESPONSE.Any(r => buffer.EndsWith(r, StringComparison.OrdinalIgnoreCase)));
            }
            catch
            {
                buffer = string.Empty;
            }

            return buffer;
        }

        /// <summary>
        /// will extract value from same format "ACK <GET> I -1"
        /// </summary>
        /// <param name="response"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public bool ExtractValue(string response, out string value)
        {
           
            // "ACK GET I -1\n" loses its newline, splits into ACK, GET, I, -1 and yields "-1";
            // "ACK GET ERROR" or a reply without ACK first gives false.
            value = "";
            if (string.IsNullOrEmpty(response))
            {
                return false;
            }

            response = response.Replace("\n", "");


            string[] splited = response.Split(' ');

            if (splited[0] != "ACK" || splited[splited.Length-1] == "ERROR")
            {
                return false;
            }

            value = splited[splited.Length-1];

            value = value.Trim();

            return true;
        }

        /// <summary>
        /// will extract from same format "ACK <GET> I -1"
        /// </summary>
        /// <param name="response"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public bool ExtractValue(string response, out int value)
        {
            value = 0;
            if(ExtractValue(response, out string str_val) == false)
            {
                return false;
            }

            // "-1" gives -1 and true; a non-numeric token gives false with value 0.
            return int.TryParse(str_val, out value);


        }
    }
}
