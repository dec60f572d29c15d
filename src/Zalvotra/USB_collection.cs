/*
 * Keeps the list of serial devices whose USB registry key matches USB_device_base.BASE_VID and
 * BASE_PID and whose port is listed under SERIALCOMM, and watches that set for changes.
 * Discover_allAvailableDevices builds a fresh list from the registry and keeps the entries that
 * pass Serial_isAlive. EraseAndLoad_allAvailableDevices destroys the old entries and swaps in the
 * fresh list under _devices_locker. On_NewDeviceDetected starts a background thread that
 * rediscovers every 200 ms, compares the result by PNP device ID through IsEqual, reloads on any
 * difference and posts the caller's callback to the Avalonia UI thread. StopSearchingDevices ends
 * that thread and the bases' grip checks.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Management;
using Avalonia.Threading;
using HidSharp;
using Microsoft.Win32;

namespace Zalvotra {
    public class USB_collection {


        /// <summary>
        /// Current device list. EraseAndLoad_allAvailableDevices replaces it as a whole instead of
        /// editing it in place. It is read both by the watcher thread and by callers of Get_bases.
        /// </summary>
        private List<USB_device> _devices;
        /// <summary>
        /// Guards the swap of _devices and the enumeration in Get_bases.
        /// </summary>
        private object _devices_locker = new object();


        private System.Threading.Thread _thread_devices_changed;
        /// <summary>
        /// Loop flag shared by every watcher thread this instance starts. Clearing it lets the
        /// running loop finish its current pass and exit.
        /// </summary>
        private bool _thread_devices_changed_run = false;

        public USB_collection() {
            _devices = new List<USB_device>();
        }



        /// <summary>
        /// Discovery runs first and outside the lock, so the registry scan and the liveness probes
        /// do not hold _devices_locker. The old entries are then destroyed, grips before bases, and
        /// the list reference is replaced.
        /// </summary>
        public void EraseAndLoad_allAvailableDevices() {
            Logger.WriteLine("[DEVICE COLLLECTION] load availble device (ereaase instance)");
            List<USB_device> discovered_devices = Discover_allAvailableDevices();

            if(_devices != null && _devices.Count > 0) {
                Logger.WriteLine("[DEVICE COLLLECTION] deviced exist, destroy ...");
                for(int i = 0; i < _devices.Count; i++) {
                    // The exact type is compared, so only objects whose runtime type is exactly
                    // USB_device_grip, or USB_device_base in the next loop, are destroyed.
                    if(_devices[i].GetType() == typeof(USB_device_grip)) {
                        ((USB_device_grip)_devices[i]).Destroy();
                    }
                }
                for (int i = 0; i < _devices.Count; i++) {
                    if (_devices[i].GetType() == typeof(USB_device_base)) {
                        ((USB_device_base)_devices[i]).Destroy();
                    }
                }
            }

            lock (_devices_locker) {
                _devices.Clear();
                _devices = discovered_devices;
            }
        }


        /// <summary>
        /// Each call stops any earlier watcher and waits for it to end, then starts a new one that
        /// reports to this callback.
        /// </summary>
        public void On_NewDeviceDetected(Action callback_on_new_devices_detected) {
            InitThreadDevicesChanged(callback_on_new_devices_detected);
        }

        /// <summary>
        /// Join blocks until the watcher's current pass completes, which is at most one 200 ms
        /// sleep plus one discovery. The devices themselves are kept; only their grip checks are
        /// stopped.
        /// </summary>
        public void StopSearchingDevices() {
            if (_thread_devices_changed != null && _thread_devices_changed_run == true) {
                _thread_devices_changed_run = false;
                _thread_devices_changed.Join();
            }

            if (_devices != null) {
                foreach (USB_device device in _devices) {
                    if (device.GetType() == typeof(USB_device_base)) {
                        ((USB_device_base)device).StopCheckingIfGripIsConnected();
                    }
                }
            }
        }


        /// <summary>
        /// Returns a copied array, so callers can iterate it while the watcher replaces _devices.
        /// It holds only objects whose runtime type is exactly USB_device_base, and is empty when
        /// there are none.
        /// </summary>
        public USB_device[] Get_bases() {
            List<USB_device> result = new List<USB_device>();

            
            if(_devices == null) {
                return result.ToArray();
            }
            
            
            lock (_devices_locker) {
                foreach(USB_device device in _devices) {
                    if(device.GetType() == typeof(USB_device_base)) {
                        result.Add(device);
                    }
                }
            }

            return result.ToArray();
        }

        public USB_device[] Get_throttles() {
            return null;
        }

       
        private void InitThreadDevicesChanged(Action callback_on_new_devices_detected) {

            // Old and new threads share one run flag, so the old thread must have exited before
            // the flag is set true again; otherwise it would keep looping alongside the new one.
            if (_thread_devices_changed != null) {
                _thread_devices_changed_run = false;
                _thread_devices_changed.Join();
            }

            _thread_devices_changed_run = true;
            // The thread body replaces _devices under _devices_locker, so Get_bases sees either the
            // old or the new list, never one being cleared.
            _thread_devices_changed = new System.Threading.Thread(() => {
                Logger.WriteLine_Red("[USB COLLLECTION] START on_device_changed");
                Logger.WriteLine("[USB COLLLECTION] START Thread on device changed");

                // Registers the grip listener on the bases currently loaded. It runs once at start
                // and again after every reload, because each reload creates new base objects that
                // have no listener yet.
                System.Action func_add_listner_to_grip = () => {
                    // add listner when grip is deconnected on base 
                    USB_device[] bases = Get_bases();
                    for (int i = 0; i < bases.Length; i++) {
                        Logger.WriteLine("[USB COLLLECTION] Add listenner grip on base");
                        ((USB_device_base)_devices[i]).On_GripConnexionDetected(() => {
                            // The listener fires on a background thread, so the callback is posted
                            // to the Avalonia UI thread.
                            Dispatcher.UIThread.InvokeAsync(() => {
                                callback_on_new_devices_detected?.Invoke();
                            });
                        });
                    }
                };
                func_add_listner_to_grip();


                // Each pass sleeps 200 ms, rescans the registry and probes every matching port
                // with Serial_isAlive.
                while (_thread_devices_changed_run) {
                    

                    System.Threading.Thread.Sleep(200);

                    

                    List<USB_device> founded_devices = Discover_allAvailableDevices();
                    // Any difference in the set of PNP device IDs triggers a full reload, e.g. two
                    // bases before and one after, or the same count with a different ID. The found
                    // list itself is not reused; EraseAndLoad_allAvailableDevices discovers again.
                    if(IsEqual(founded_devices) == false) {
                        Logger.WriteLine_Red("[USB COLLLECTION] !! NEW DEVICE !!");
                        EraseAndLoad_allAvailableDevices();
                        func_add_listner_to_grip();
                        Dispatcher.UIThread.InvokeAsync(() => {
                            callback_on_new_devices_detected?.Invoke();
                        });
                    }
                }


                Logger.WriteLine("[USB COLLECTION] STOP Thread on device changed");
                Logger.WriteLine_Red("[USB COLLLECTION] STOP on_device_changed");
            });
            _thread_devices_changed.Start();
        }

        private List<USB_device> Discover_allAvailableDevices_old() {
            List<USB_device> founded = new List<USB_device>();
            // Using System.Management
            var searcher = new ManagementObjectSearcher("Select * from Win32_PnPEntity");
            foreach (var device in searcher.Get()) {

                // Get the PNPDeviceID
                string pnpDeviceId = (string)device["PNPDeviceID"];

                if (pnpDeviceId.Contains(USB_device_base.BASE_VID) && pnpDeviceId.Contains(USB_device_base.BASE_PID)) {

                    string comPort = device["DeviceID"].ToString();

                    founded.Add(new USB_device_base(comPort, pnpDeviceId));
                    Logger.WriteLine("[DEVICE] FOUND BASE : " + pnpDeviceId + " COM_PORT : " + comPort);
                }
            }
            return founded;
        }



        /// <summary>
        /// Two registry passes: first the port names from HARDWARE\DEVICEMAP\SERIALCOMM, then the
        /// instances under Enum\USB whose key name contains both BASE_VID and BASE_PID and whose
        /// FriendlyName names one of those ports. An exception ends the scan but keeps the devices
        /// already found, and these are still probed. Ports that fail Serial_isAlive are destroyed
        /// and dropped.
        /// </summary>
        public List<USB_device> Discover_allAvailableDevices() {
            List<USB_device> discovered_devices = new List<USB_device>();

            try {
                // SERIALCOMM lists the ports present now, while Enum\USB also keeps entries for
                // unplugged devices, so matching against this list filters those out.
                List<string> coms = new List<string>();
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM")) {
                    if (key != null) {
                        string[] valueNames = key.GetValueNames();
                        foreach (string valueName in valueNames) {
                            string value = key.GetValue(valueName) as string;
                            coms.Add(value.Trim());
                        }
                    }
                }

                using (RegistryKey usb_root = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB")) {
                    if (usb_root != null) {
                        string[] subKeyNames = usb_root.GetSubKeyNames();
                        foreach (string subKeyName in subKeyNames) { // VID..
                            // Check if the subKeyName contains VID and PID
                            if (subKeyName.Contains(USB_device_base.BASE_VID) && subKeyName.Contains(USB_device_base.BASE_PID)) {
                                using (RegistryKey vid_pid = usb_root.OpenSubKey(subKeyName)) {
                                    if (vid_pid == null) {
                                        continue;
                                    }

                                    string[] subKeyNames_vid_pid = vid_pid.GetSubKeyNames();
                                    foreach (string subKeyName_vid_pid in subKeyNames_vid_pid) {
                                        using (RegistryKey vid_pid_instance = vid_pid.OpenSubKey(subKeyName_vid_pid)) {
                                            if (vid_pid_instance == null) {
                                                continue;
                                            }

                                            string friendly_name = vid_pid_instance.GetValue("FriendlyName") as string;
                                            if (!string.IsNullOrEmpty(friendly_name)) {

                                                for (int i = 0; i < coms.Count; i++) {
                                                    // The port name stands in parentheses at the end of
                                                    // the FriendlyName, e.g. "USB Serial Device (COM3)",
                                                    // so COM1 does not match COM10.
                                                    if (friendly_name.Contains("(" + coms[i] + ")")) {
                                                        string comPort = coms[i];
                                                        // The VID/PID key name, not the instance key, is
                                                        // stored as the PNP ID. Two instances of the same
                                                        // model therefore share one ID when IsEqual compares
                                                        // lists.
                                                        string pnpDeviceId = subKeyName;
                                                        discovered_devices.Add(new USB_device_base(comPort, pnpDeviceId));
                                                    }
                                                }

                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e) {
                Logger.WriteLine("[Discover_allAvailableDevices] Error  " + e.Message);
            }


            List<USB_device> alive_devices = new List<USB_device>();
            for (int i = 0; i < discovered_devices.Count; i++) {
                if (discovered_devices[i].GetType() == typeof(USB_device_base)) {
                    USB_device_base base_dev = (USB_device_base)discovered_devices[i];
                    if (base_dev.Serial_isAlive()) {
                        alive_devices.Add(base_dev);
                    }
                    else {
                        base_dev.Destroy();
                    }
                }
            }

            return alive_devices;
        }


        /// <summary>
        /// Compares the lists as sets of PNP device IDs: the counts must match, and each ID must
        /// appear in the other list. Because duplicates are not counted, [A, A, B] and [A, B, B]
        /// compare equal. Two null lists are equal; one null list is not.
        /// </summary>
        private bool IsEqual(List<USB_device> founded_devices) {
            


            if (_devices == null && founded_devices == null) {
                return true;
            }
            if (_devices == null && founded_devices != null) {
                return false;
            }
            if (_devices != null && founded_devices == null) {
                return false;
            }
            if (_devices != null && founded_devices != null && _devices.Count != founded_devices.Count) {
                return false;
            }

            for (int i = 0; i < founded_devices.Count; i++) {
                if(Exist(founded_devices[i], _devices)==false) {
                    return false;
                }
            }

            for (int i = 0; i < _devices.Count; i++) {
                if (Exist(_devices[i], founded_devices) == false) {
                    return false;
                }
            }

            return true;
        }

        

        /// <summary>
        /// Linear search using ordinal string equality on Get_pnpDeviceID, which throws if either
        /// ID is empty.
        /// </summary>
        private bool Exist(USB_device device, List<USB_device> search_in) {
            if(_devices == null || _devices.Count == 0) {
                return false;
            }

            for(int i = 0; i < search_in.Count; i++) {
                if (search_in[i].Get_pnpDeviceID() == device.Get_pnpDeviceID()) {
                    return true;
                }
            }

            return false;
        }
    }
}
