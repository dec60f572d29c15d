/*
 * Main device-selection window: it lists connected bases in a combo box, shows USB status icons
 * for base, grip and throttle, and switches into the base or grip calibration panel.
 * UpdateConnectedDevices fills the combo while _lock_onComboboxChanged is set, so the
 * selection-changed handler does not run a second status check during the refresh. goToConfigurer
 * destroys the bases that were not chosen, stops the collection's device search and wires
 * disconnect callbacks. GoBackToMainMenu reloads the collection and registers the new-device
 * refresh again. A single popup panel is shared by all prompts, and its OK and Cancel callbacks
 * are kept in two fields until a button is pressed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Net.Http.Headers;
using Avalonia.Threading;
using System.Linq;


namespace Zalvotra
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set in the constructor and returned by Instance(); it stays null until a MainWindow has
        /// been constructed, and a later window replaces it.
        /// </summary>
        private static MainWindow _instance;
        /// <summary>
        /// Shown in txt_software_version with commas turned into dots, and passed as-is to the
        /// version comparison against the server's "version" field.
        /// </summary>
        string _SOFTWARE_VERSION = "0.1";
        /// <summary>
        /// Created in the constructor after the update check, so UpdateConnectedDevices and the
        /// selection handler guard against it being null.
        /// </summary>
        USB_collection _usb_collection;


        /// <summary>
        /// Only one pair of popup callbacks is held, so each ShowPopup call replaces callbacks that
        /// were never triggered.
        /// </summary>
        System.Action _callback_on_click_ok_popup;
        System.Action _callback_on_click_cancel_popup;



        /// <summary>
        /// Set only by UpdateConnectedDevices for the duration of a refresh. While true,
        /// OnComboBox_SelectionChanged returns immediately.
        /// </summary>
        bool _lock_onComboboxChanged = false;

        public MainWindow()
        {
            // InitializeComponent must run first, because the update check and the device refresh
            // both look up named controls with FindControl.
            InitializeComponent();
            _instance = this;

            // HttpHelper.ReadJsonUrl hands its result back through an out parameter, so the update
            // check has its answer before the device list is built.
            CheckForSoftwareUpdate();

            _usb_collection = new USB_collection();
            UpdateConnectedDevices();
            // Each time the collection reports a new device, the combo box and status icons are
            // rebuilt.
            _usb_collection.On_NewDeviceDetected(() =>
            {
                UpdateConnectedDevices();
            });
        }

        public static MainWindow Instance()
        {
            return _instance;
        }
        private void UpdateConnectedDevices()
        {
            if (_usb_collection == null)
            {
                return;
            }

            // AddToCombobox clears the items, adds new ones and sets SelectedIndex, and each of
            // these can raise SelectionChanged. The flag makes OnComboBox_SelectionChanged return
            // at once until the refresh has finished.
            _lock_onComboboxChanged = true;

            var bases = _usb_collection.Get_bases();

            var throttles = _usb_collection.Get_throttles();

            Logger.WriteLine("[MAIN WINDOWS] update connected device (display only)", false);

            AddToCombobox("combo_base", bases);

            // The base icon and the grip check depend only on whether any base exists. The grip is
            // queried over serial on whichever base is selected after the combo has been
            // repopulated.
            bool found_base = bases != null && bases.Count() > 0;
            SetUsbImageON("base", found_base);

            if (found_base)
            {
                var device_base = (USB_device_base)GetSelectedDevice("combo_base");

                Logger.WriteLine("[MAIN WINDOWS] call isGripConnectedToTheBase : " + device_base._unique_id, false);
                var found_grip = device_base.Serial_isGripConnectedToTheBase();
                Logger.WriteLine("[MAIN WINDOWS] grip found : " + found_grip, false);

                SetUsbImageON("grip", found_grip);
            }
            else
            {
                SetUsbImageON("grip", false);
            }

            bool found_throttle = throttles != null && throttles.Count() > 0;
            SetUsbImageON("throttle", found_throttle);

            Logger.WriteLine("[MAIN WINDOWS] update connected device done (display only)", false);
            _lock_onComboboxChanged = false;
        }

        public void OnClick_configurer(object sender, RoutedEventArgs args)
        {
            // The button's Name selects the branch in goToConfigurer, so the XAML names must match
            // the strings compared there.
            var button_name = (sender as Button).Name;
            goToConfigurer(button_name);
        }

        public void goToConfigurer(string button_name)
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();

            // Bases left unselected are destroyed before the selected one is taken, so only one
            // base stays active during calibration.
            if (button_name == "button_configure_base")
            {
                List<USB_device> unselected_base_list = GetUnselectedDevice("combo_base");
                for (int i = 0; i < unselected_base_list.Count; i++)
                {
                    ((USB_device_base)unselected_base_list[i]).Destroy();
                }

                var selected_device_base = (USB_device_base)GetSelectedDevice("combo_base");

                if (selected_device_base == null)
                {
                    return;
                }

                // No need to check for newly connected device because user may change base for instance
                _usb_collection.StopSearchingDevices();

                // If the base disconnects, it is destroyed and a popup opens on the device's own
                // UI. Pressing OK there returns to the main menu.
                selected_device_base.On_Disconnect(() =>
                {
                    selected_device_base.Destroy();
                    selected_device_base.UI().ShowPopup("Connexion error", "The device has been disconnected, the calibration in process has not been saved. Please check de wire connecion", () =>
                    {
                        GoBackToMainMenu();
                    });
                });
                // Joystick listening and real-time UI updates start only after the disconnect
                // handler is registered. After that, the main panel is hidden and the base
                // calibration panel is shown.
                selected_device_base.StartListenningJoyStick();
                selected_device_base.StartUpdatingUIRealTime();


                var c_main = this.FindControl<Panel>("Container_main");
                var c_calibrationBase = this.FindControl<Panel>("Container_calibrationBase");

                c_main.IsVisible = false;
                c_calibrationBase.IsVisible = true;
                Logger.WriteLine("[MAIN WINDOWS] go configure : " + selected_device_base.ToString(), false);

            }
            else if (button_name == "button_configure_grip")
            {
                var selected_device_base = (USB_device_base)GetSelectedDevice("combo_base");
                // Grip calibration needs a selected base that reports a grip over serial;
                // otherwise the click does nothing.
                if (selected_device_base == null || !selected_device_base.Serial_isGripConnectedToTheBase())
                {
                    return;
                }

                List<USB_device> unselected_base_list = GetUnselectedDevice("combo_base");
                for (int i = 0; i < unselected_base_list.Count; i++)
                {
                    ((USB_device_base)unselected_base_list[i]).Destroy();
                }

                // The grip object is built on top of the selected base rather than found in the
                // combo box.
                var selected_device_grip = new USB_device_grip(selected_device_base);


                // No need to check for newly connected device because user may change base for instance
                _usb_collection.StopSearchingDevices();

                selected_device_base.On_Disconnect(() =>
                {
                    selected_device_grip.Destroy();
                    selected_device_base.Destroy();
                    selected_device_grip.UI().ShowPopup("Connexion error", "The base has been disconnected, the calibration in process has not been saved. Please check de wire connecion", () =>
                    {
                        GoBackToMainMenu();
                    });
                });

                // The base raises this on a grip connection event. The handler queries the base
                // again and tears both objects down only when the grip is no longer reported.
                selected_device_base.On_GripConnexionDetected(() =>
                {
                    if (!selected_device_base.Serial_isGripConnectedToTheBase())
                    {
                        Logger.WriteLine("[MAIN WINDOWS] grip disconnected", false);

                        selected_device_grip.Destroy();
                        selected_device_base.Destroy();
                        selected_device_grip.UI().ShowPopup(
                            "Connexion error",
                            "The grip has been disconnected from the base, the calibration in process has not been saved. Please check de wire connecion",
                            () => {
                                GoBackToMainMenu();
                            }
                        );
                    }
                });

                // Joystick input is read from the base, while the real-time UI updates run on the
                // grip object.
                selected_device_base.StartListenningJoyStick();
                selected_device_grip.StartUpdatingUIRealTime();


                var c_main = this.FindControl<Panel>("Container_main");
                var container_calibrationGrip = this.FindControl<Panel>("Container_calibrationGrip");

                c_main.IsVisible = false;
                container_calibrationGrip.IsVisible = true;
            }
            else if (button_name == "button_configure_throttle")
            {
                var selected_device_throttle = GetSelectedDevice("combo_throttle");
            }
        }

        public void OnClickWindowsCalibration(object sender, RoutedEventArgs args)
        {
            // UseShellExecute lets the operating system shell open joy.cpl instead of starting it
            // as a plain executable.
            var processStartInfo = new ProcessStartInfo("joy.cpl")
            {
                UseShellExecute = true
            };
            var process = new Process() { StartInfo = processStartInfo };
            process.Start();
        }


        private void OnComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // This is skipped during UpdateConnectedDevices and before the collection exists.
            // Otherwise it refreshes the base and grip icons for the newly chosen base without
            // repopulating the combo.
            if (_lock_onComboboxChanged || _usb_collection == null)
            {
                return;
            }
            Logger.WriteLine("[MAIN WINDOWS] OnComboBox_SelectionChanged", false);

            var bases = _usb_collection.Get_bases();
            bool found_base = bases != null && bases.Count() > 0;

            SetUsbImageON("base", found_base);

            if (found_base)
            {
                var device_base = (USB_device_base)GetSelectedDevice("combo_base");
                Logger.WriteLine("[MAIN WINDOWS] call isGripConnectedToTheBase comboxbox changed: " + device_base._unique_id, false);
                var found_grip = device_base.Serial_isGripConnectedToTheBase();
                Logger.WriteLine("[MAIN WINDOWS] grip found : " + found_grip, false);

                SetUsbImageON("grip", found_grip);
            }
            else
            {
                SetUsbImageON("grip", false);
            }
        }

        /// <summary>
        /// Controls follow the pattern usb_on_&lt;nom&gt; and usb_off_&lt;nom&gt;. For example,
        /// "grip" toggles usb_on_grip and usb_off_grip so that exactly one of the two is visible.
        /// </summary>
        private void SetUsbImageON(string nom, bool on)
        {
            string id_on = "usb_on_" + nom;
            string id_off = "usb_off_" + nom;
            if (on)
            {
                this.FindControl<Image>(id_off).IsVisible = false;
                this.FindControl<Image>(id_on).IsVisible = true;
            }
            else
            {
                this.FindControl<Image>(id_off).IsVisible = true;
                this.FindControl<Image>(id_on).IsVisible = false;
            }
        }
        /// <summary>
        /// All three panels are reset explicitly, because the window may be returning from either
        /// calibration panel.
        /// </summary>
        public void GoBackToMainMenu()
        {
            Logger.WriteLine("[MAIN WINDOWS] go back to the main menu", false);
            var c_main = this.FindControl<Panel>("Container_main");
            var c_calibrationBase = this.FindControl<Panel>("Container_calibrationBase");
            var c_calibrationGrip = this.FindControl<Panel>("Container_calibrationGrip");
            c_main.IsVisible = true;
            c_calibrationBase.IsVisible = false;
            c_calibrationGrip.IsVisible = false;

            // The collection is erased and loaded again, so the combo reflects the devices present
            // now, including any destroyed in goToConfigurer.
            _usb_collection.EraseAndLoad_allAvailableDevices();
            UpdateConnectedDevices();
            // Registered again after the reload, in the same way as in the constructor, so new
            // devices refresh the main menu once more.
            _usb_collection.On_NewDeviceDetected(() =>
            {
                UpdateConnectedDevices();
            });
        }

        /// <summary>
        /// The text of the previously selected item is matched against the new devices by ToString,
        /// so the same device can be selected again even at a new position. Example: items [A, B]
        /// with B selected, then new devices [C, A, B], gives SelectedIndex 2. If B is gone, the
        /// index falls back to 0.
        /// </summary>
        private void AddToCombobox(string name, USB_device[] devices)
        {
            ComboBox combo = this.FindControl<ComboBox>(name);

            //******************
            // Does the current selected device merge the new one ? 
            int selected_index = combo.SelectedIndex;
            USB_device selected_device_before_update = null;
            if (selected_index >= 0 && combo.Items.Count > 0)
            {
                try
                {
                    var item = combo.Items[selected_index];
                    // The loop does not stop at the first match, so when several devices have the
                    // same text the last one wins.
                    for (int i = 0; i < devices.Count(); i++)
                    {
                        if (item.ToString() == devices[i].ToString())
                        {
                            selected_device_before_update = devices[i];
                        }
                    }
                }
                catch (Exception e)
                {
                    // A failure while reading the old selection only loses that selection; the
                    // combo is still refilled.
                    Logger.WriteLine("[MAIN WINDOWS] error casting selected device prev : " + e, false);
                    selected_device_before_update = null;
                }
            }
            //******************

            // Add the devices in the combobox
            if (combo.Items != null && combo.Items.Count > 0)
            {
                combo.Items.Clear();
            }
            for (int i = 0; i < devices.Length; i++)
            {
                combo.Items.Add(devices[i]);
            }

            // Change visibility of the combobox if there are items
            if (combo.Items.Count == 0)
            {
                // An empty combo is hidden with Opacity 0 rather than IsVisible, so it keeps its
                // place in the layout.
                combo.Opacity = 0;
            }
            else
            {
                combo.Opacity = 1;
            }

            // New device index = previous ?
            if (selected_device_before_update != null)
            {
                // Retrouver l'index de l'élément préfixe dans la nouvelle liste des éléments du ComboBox
                var items = combo.Items;
                // The first item whose text matches becomes selected.
                for (int i = 0; i < items.Count; i++)
                {
                    if (items[i].ToString() == selected_device_before_update.ToString())
                    {
                        combo.SelectedIndex = i;
                        return;
                    }
                }
            }
            combo.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns null when the combo is missing, nothing is selected, the combo is empty, or the
        /// selected item cannot be cast to USB_device.
        /// </summary>
        USB_device GetSelectedDevice(string combobox_name)
        {
            ComboBox combo = this.FindControl<ComboBox>(combobox_name);

            if (combo == null)
            {
                return null;
            }

            USB_device selected_device = null;
            if (combo.SelectedIndex >= 0 && combo.Items.Count > 0)
            {
                try
                {
                    selected_device = (USB_device)combo.Items.GetAt(combo.SelectedIndex);
                }
                catch (Exception e)
                {
                    selected_device = null;
                }
            }
            return selected_device;
        }

        /// <summary>
        /// Returns every item except the selected one, skipping any that cannot be cast. The list
        /// is empty when nothing is selected, and the method returns null when the combo is
        /// missing.
        /// </summary>
        List<USB_device> GetUnselectedDevice(string combobox_name)
        {
            ComboBox combo = this.FindControl<ComboBox>(combobox_name);

            if (combo == null)
            {
                return null;
            }

            List<USB_device> unselected_devices = new List<USB_device>();
            if (combo.SelectedIndex >= 0 && combo.Items.Count > 0)
            {
                var itemCount = combo.Items.Count();
                for (int i = 0; i < itemCount; i++)
                {
                    if (i != combo.SelectedIndex)
                    {
                        try
                        {
                            var device = (USB_device)combo.Items.GetAt(i);
                            unselected_devices.Add(device);
                        }
                        catch (Exception e) { }
                    }
                }
            }
            return unselected_devices;
        }
        private void CheckForSoftwareUpdate()
        {
            
            Logger.WriteLine("[MAIN WINDOWS] CheckForSoftwareUpdate", false);

            // The version label is set before any network access, so it shows even when the server
            // cannot be reached.
            this.FindControl<TextBlock>("txt_software_version").Text = "Version : " + _SOFTWARE_VERSION.Replace(",", ".");

            // Both the JSON manifest and the installer are fetched from the same win-x64 folder
            // under ApiUrl().
            string software_base_url = ApiUrl() + "/software/win-x64/";
            string json_url = software_base_url + "version.json";
            Logger.WriteLine("json url : " + json_url, false);
            Dictionary<string, string> latest_version = null;

            // If the read fails, or the JSON has no "version" key, the check ends with no popup.
            if (!HttpHelper.ReadJsonUrl(json_url, out latest_version))
            {
                return ;
            }
            bool is_update_needed = false;
            if (latest_version != null && latest_version.ContainsKey("version"))
            {
                Logger.WriteLine("[MAIN WINDOWS] json version content : " + latest_version["version"], false);
                is_update_needed = FirmwareUploadHelper.IsVersionLessThan(_SOFTWARE_VERSION, latest_version["version"]);
            }
            else
            {
                return;
            }

            if (!is_update_needed)
            {
                Logger.WriteLine("[MAIN WINDOWS] No update : " + _SOFTWARE_VERSION + " == " + latest_version["version"], false);
                return;
            }

            Logger.WriteLine("[MAIN WINDOWS] Update ! : " + _SOFTWARE_VERSION + " < " + latest_version["version"], false);
            // Update opens the server's "filename" entry in the web browser; Cancel does nothing.
            ShowPopup(
                "New update found !",
                "Would you like to update zalvotra ? Click Update to continue",
                () =>
                {
                    HttpHelper.OpenWebBrowser(software_base_url + latest_version["filename"]);
                },
                () =>
                {
                }
            );
        }


        /// <summary>
        /// The software and firmware server: ZALVOTRA_API_URL, else today's address.
        /// </summary>
        public static string ApiUrl()
        {
            // Reads the environment variable on every call, and uses the fixed address only when
            // the variable is unset.
            return Environment.GetEnvironmentVariable("ZALVOTRA_API_URL") ?? "https://software-api.example";
        }


        private void ShowPopup(
            string title,
            string message,
            System.Action callback_on_click_ok = null,
            System.Action callback_on_click_cancel = null
        )
        {
            // The callbacks are stored before the panel is shown, so OK or Cancel always invokes
            // those of the latest call.
            _callback_on_click_ok_popup = callback_on_click_ok;
            _callback_on_click_cancel_popup = callback_on_click_cancel;
            this.FindControl<TextBlock>("Text_Title_main_popup").Text = title;
            this.FindControl<TextBlock>("Text_Message_main_popup").Text = message;
            this.FindControl<Panel>("popup_main_menu").IsVisible = true;
            this.FindControl<Panel>("popup_main_menu").Opacity = 1;
        }

        private void OnClickOkMainPopup(object sender, RoutedEventArgs args)
        {
            // The popup is hidden before the callback runs, so a callback that opens another popup
            // leaves it visible.
            this.FindControl<Panel>("popup_main_menu").IsVisible = false;
            this.FindControl<Panel>("popup_main_menu").Opacity = 0;
            _callback_on_click_ok_popup?.Invoke();
        }

        private void OnClickCancelMainPopup(object sender, RoutedEventArgs args)
        {
            // Mirrors OK: the panel is hidden, then the stored cancel callback runs if one was
            // given.
            this.FindControl<Panel>("popup_main_menu").IsVisible = false;
            this.FindControl<Panel>("popup_main_menu").Opacity = 0;
            _callback_on_click_cancel_popup?.Invoke();
        }
    }
}
