/*
 * Holds one serial device's COM port name and PNP device ID, plus an optional watcher thread that
 * polls every 100 ms whether the port still appears under HARDWARE\DEVICEMAP\SERIALCOMM.
 * On_Disconnect stores the callback and starts the watcher. When the port is gone, the callback is
 * posted once to the Avalonia UI thread and the watcher exits. Destroy stops the watcher and waits
 * for it.
 */
using Avalonia.Threading;
using HidSharp;
using Microsoft.Win32;
using System;
using System.Management;
using System.Runtime.InteropServices;


namespace Zalvotra {
    public class USB_device {

        internal Guid _unique_id;
        internal string _comPort;
        internal string _pnpDeviceId;


        private System.Threading.Thread _thread_check_device_connexion;
        /// <summary>
        /// Loop flag shared by successive watcher threads; a new thread sets it true only after the
        /// previous one has been joined.
        /// </summary>
        private bool _thread_check_device_connexion_run = false;
        private System.Action _callback_on_disconnect = null;


        public USB_device(string comPort, string pnpDeviceId) {
            _unique_id = Guid.NewGuid();
            _comPort = comPort;
            _pnpDeviceId = pnpDeviceId;
        }


        /// <summary>
        /// Throws for a null or empty port name rather than returning it; ToString and the
        /// watcher's comparison both go through this check.
        /// </summary>
        public string Get_COMPort() {
            if( string.IsNullOrEmpty( _comPort ) ) {
                throw new Exception("comport is null");
            }
            return _comPort;
        }

        public string Get_pnpDeviceID() {
            if (string.IsNullOrEmpty(_pnpDeviceId)) {
                throw new Exception("pnpDeviceId object is null");
            }
            return _pnpDeviceId;
        }

        /// <summary>
        /// Calling again replaces the callback and restarts the watcher; the previous thread is
        /// stopped and joined first.
        /// </summary>
        public void On_Disconnect(Action callback_on_disconnect) {
            _callback_on_disconnect = callback_on_disconnect;
            InitThreadCheckConnexion();
        }

        private void InitThreadCheckConnexion() {
            if (_thread_check_device_connexion != null) {
                _thread_check_device_connexion_run = false;
                _thread_check_device_connexion.Join();
            }

            _thread_check_device_connexion_run = true;
            _thread_check_device_connexion = new System.Threading.Thread(() => {
                Logger.WriteLine_Red("[USB DEVICE] START check connexion");

                while (_thread_check_device_connexion_run) { // keep thread

                    System.Threading.Thread.Sleep(100);
                    try {

                        bool found = false;
                        // The port counts as connected if any SERIALCOMM value equals it ignoring
                        // case, e.g. "com3" matches "COM3".
                        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM")) {
                            if (key != null) {
                                string[] valueNames = key.GetValueNames();
                                foreach (string valueName in valueNames) {
                                    string value = key.GetValue(valueName) as string;
                                    if (value.Equals(Get_COMPort(), StringComparison.OrdinalIgnoreCase)) {
                                        found = true;
                                    }
                                }
                            }
                        }

                        if (found == false) {
                            if(_callback_on_disconnect != null) {
                                    Dispatcher.UIThread.InvokeAsync(() => {
                                    _callback_on_disconnect();
                                });
                            }

                            // The watcher reports once and stops, so On_Disconnect must be called
                            // again to watch a device that comes back.
                            _thread_check_device_connexion_run = false; // exit thread 
                        }
                    }
                    catch (ManagementException) {
                        if (_callback_on_disconnect != null) {
                            Dispatcher.UIThread.InvokeAsync(() => {
                                _callback_on_disconnect();
                            });
                        }

                        _thread_check_device_connexion_run = false; // exit thread
                    }
                }

                Logger.WriteLine_Red("[USB DEVICE] STOP check connexion");
            });
            _thread_check_device_connexion.Start();
        }

        /// <summary>
        /// Blocks for up to one 100 ms poll while the watcher ends. When no watcher was started it
        /// only clears the field.
        /// </summary>
        public void Destroy() {

            if (_thread_check_device_connexion != null) {
                _thread_check_device_connexion_run = false;
            }

            _thread_check_device_connexion?.Join();

            _thread_check_device_connexion = null;
        }

        public override string ToString() {
            return "[" + Get_COMPort() +"]";    
        }

    }
}
