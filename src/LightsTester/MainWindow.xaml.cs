/*
 * Lets the user light a health LED and four disk LEDs in blue or red through LedControl, once a
 * hardware family has been chosen. buttonLoadDriver_Click gets the family, either from WMI via
 * GetSystemInfo or from a forced radio choice after a warning. It then calls LedControl.Start, and
 * only after that does it enable the LED check boxes. Each check box handler clears its partner
 * colour and routes through SetLed. Closing the window calls LedControl.Stop whether or not Start
 * ran.
 */
namespace LightsTester {
    using System;
    using System.Windows;
    using HpMssIO;
    using System.Management;
    using System.Windows.Controls;

	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window {
        private enum SystemType { Undefined, HP, Acer }
        /// <summary>
        /// Result of hardware detection. The default constructor means "nothing matched": family
        /// Undefined and not validated.
        /// </summary>
        public class SystemInfo {
            private SystemFamily _systemFamily;
            private bool _isValidated;
            public SystemFamily SystemFamily { get { return this._systemFamily; } set { this._systemFamily = value; } }
            public bool IsValidated { get { return this._isValidated; } set { this._isValidated = value; } }
            public SystemInfo() { this._systemFamily = SystemFamily.Undefined; this._isValidated = false; }
            public SystemInfo(SystemFamily systemFamily, bool isValidated) { this._systemFamily = systemFamily; this._isValidated = isValidated; }
        }

        public MainWindow() {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) {
        }

        /// <summary>
        /// Blue and red on one LED act as a pair: ticking one clears the other, and the LED gets
        /// the ticked colour or Off when unticked. Setting IsChecked in code does not raise Click
        /// in WPF, so only one SetLed call happens per user click.
        /// </summary>
        private void checkBoxHealthBlue_Click(object sender, RoutedEventArgs e) {
            CheckBox checkBoxSender = (CheckBox)sender;
            checkBoxHealthRed.IsChecked = false;
            // A null IsChecked (indeterminate) counts as unchecked and turns the LED off.
            SetLed(0, (checkBoxSender.IsChecked ?? false) ? LedControl.State.BlueOn : LedControl.State.Off);
        }

        private void checkBoxHealthRed_Click(object sender, RoutedEventArgs e) {
            CheckBox checkBoxSender = (CheckBox)sender;
            checkBoxHealthBlue.IsChecked = false;
            SetLed(0, (checkBoxSender.IsChecked ?? false) ? LedControl.State.RedOn : LedControl.State.Off);
        }

        private void checkBoxD1Blue_Click(object sender, RoutedEventArgs e) {
            CheckBox checkBoxSender = (CheckBox)sender;
            checkBoxD1Red.IsChecked = false;
            SetLed(1, (checkBoxSender.IsChecked ?? false) ? LedControl.State.BlueOn : LedControl.State.Off);
        }

        private void checkBoxD1Red_Click(object sender, RoutedEventArgs e) {
            CheckBox checkBoxSender = (CheckBox)sender;
            checkBoxD1Blue.IsChecked = false;
            SetLed(1, (checkBoxSender.IsChecked ?? false) ? LedControl.State.RedOn : LedControl.State.Off);
        }

        private void checkBoxD2Blue_Click(object sender, RoutedEventArgs e) {
            CheckBox checkBoxSender = (CheckBox)sender;
            checkBoxD2Red.IsChecked = false;
            SetLed(2, (checkBoxSender.IsChecked ?? false) ? LedControl.State.BlueOn : LedControl.State.Off);
        }

        private void checkBoxD2Red_Click(object sender, RoutedEventArgs e) {
            CheckBox checkBoxSender = (CheckBox)sender;
            checkBoxD2Blue.IsChecked = false;
            SetLed(2, (checkBoxSender.IsChecked ?? false) ? LedControl.State.RedOn : LedControl.State.Off);
        }

        private void checkBoxD3Blue_Click(object sender, RoutedEventArgs e) {
            CheckBox checkBoxSender = (CheckBox)sender;
            checkBoxD3Red.IsChecked = false;
            SetLed(3, (checkBoxSender.IsChecked ?? false) ? LedControl.State.BlueOn : LedControl.State.Off);
        }

        private void checkBoxD3Red_Click(object sender, RoutedEventArgs e) {
            CheckBox checkBoxSender = (CheckBox)sender;
            checkBoxD3Blue.IsChecked = false;
            SetLed(3, (checkBoxSender.IsChecked ?? false) ? LedControl.State.RedOn : LedControl.State.Off);
        }

        private void checkBoxD4Blue_Click(object sender, RoutedEventArgs e) {
            CheckBox checkBoxSender = (CheckBox)sender;
            checkBoxD4Red.IsChecked = false;
            SetLed(4, (checkBoxSender.IsChecked ?? false) ? LedControl.State.BlueOn : LedControl.State.Off);
        }

        private void checkBoxD4Red_Click(object sender, RoutedEventArgs e) {
            CheckBox checkBoxSender = (CheckBox)sender;
            checkBoxD4Blue.IsChecked = false;
            SetLed(4, (checkBoxSender.IsChecked ?? false) ? LedControl.State.RedOn : LedControl.State.Off);
        }

        /// <summary>
        /// Runs on every close, including the Close() in buttonLoadDriver_Click's error path, so
        /// Stop may be called without a successful Start.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
            LedControl.Stop();
        }

        /// <summary>
        /// Index 0 is the health LED, and any other index is passed unchanged as a disk number. The
        /// handlers here only use 1 to 4.
        /// </summary>
        private void SetLed(int ledIndex, LedControl.State state) {
            if (ledIndex == 0) {
                LedControl.SetSystemLed(state);
            } else {
                LedControl.SetDiskLed(ledIndex, state);
            }
        }

        /// <summary>
        /// Queries WMI for manufacturer, product and family, and maps known combinations to a
        /// driver family. It shows a message for every returned row and returns Undefined/not
        /// validated when nothing matches.
        /// </summary>
        public static SystemInfo GetSystemInfo() {
            SystemInfo systemInfo = new SystemInfo();
            try {
                using (ManagementObjectSearcher wmiInstance = new ManagementObjectSearcher("root\\WMI", "SELECT SystemManufacturer, SystemProductName, SystemFamily FROM MS_SystemInformation"))
                using (ManagementObjectCollection wmiResults = wmiInstance.Get()) {
                    // systemInfo is only replaced on a match, so a match from an earlier row
                    // carries over. A later row that does not match still gets the "detected"
                    // message.
                    foreach (ManagementObject mo in wmiResults) {
                        // A null WMI property makes ToString throw. Control then jumps to the
                        // catch, and the remaining rows are skipped.
                        string systemManufacturer = mo["SystemManufacturer"].ToString();
                        string systemProductName = mo["SystemProductName"].ToString();
                        string systemFamily = mo["SystemFamily"].ToString();
                        // The firmware placeholder text is blanked so it is not reported as a real
                        // family and cannot match the family checks below.
                        if (systemFamily == "To Be Filled By O.E.M.") {
                            systemFamily = "";
                        }
                        // Manufacturer and product are compared exactly. Only the first family
                        // pair is upper-cased before comparing, so "ex48x" or "Ex49X" also match.
                        if (systemManufacturer == "HP") {
                            if (systemProductName == "MediaSmart Server" && ((systemFamily.ToUpper() == "EX48X") || (systemFamily.ToUpper() == "EX49X")) ||
                                (systemProductName == "Data Vault" && systemFamily == "X3xx") ||
                                (systemProductName == "StorageWorks Data Vault" && systemFamily == "X510")) {
                                systemInfo = new SystemInfo(SystemFamily.HPEX48x, true);
                            }
                        } else if (systemManufacturer == "Acer") {
                            if (systemProductName == "Aspire easyStore H340") {
                                systemInfo = new SystemInfo(SystemFamily.AcerH340, true);
                            }
                        }
                        else if (systemManufacturer == "LENOVO" && systemProductName == "YangTianW130S") {
                                // This third manufacturer/product pair gets the same family as the
                                // branch above but with IsValidated false. Callers that read only
                                // SystemFamily do not see the difference.
                                systemInfo = new SystemInfo(SystemFamily.AcerH340, false);
                         }
                        if (systemInfo.SystemFamily != SystemFamily.Undefined) {
                            MessageBox.Show(string.Format("Hardware detected: {0} {1} {2}. Using {3} driver family.", systemManufacturer, systemProductName, systemFamily, systemInfo.SystemFamily),
                                "Hardware detection");
                        } else {
                            MessageBox.Show(string.Format("This hardware is not supported: {0} {1} {2}. Please manually select driver family.", systemManufacturer, systemProductName, systemFamily),
                                "Hardware detection");
                        }
                    }
                }
            } catch {
                // Any exception from the query or the property reads lands here. The caller
                // receives whatever systemInfo held at that point.
                MessageBox.Show("The hardware type cannot be determined. An error occured while getting system information from WMI.","Hardware detection");
                return systemInfo;
            }
            return systemInfo;
        }

        /// <summary>
        /// Every LED box is disabled first, so if no family is chosen, or Start throws, the boxes
        /// stay disabled.
        /// </summary>
        private void buttonLoadDriver_Click(object sender, RoutedEventArgs e) {
            try {
                checkBoxD1Blue.IsEnabled = false;
                checkBoxD2Blue.IsEnabled = false;
                checkBoxD3Blue.IsEnabled = false;
                checkBoxD4Blue.IsEnabled = false;
                checkBoxD1Red.IsEnabled = false;
                checkBoxD2Red.IsEnabled = false;
                checkBoxD3Red.IsEnabled = false;
                checkBoxD4Red.IsEnabled = false;
                checkBoxHealthBlue.IsEnabled = false;
                checkBoxHealthRed.IsEnabled = false;

                SystemFamily selectedSystemFamily = SystemFamily.Undefined;

                // In auto mode the detected family is used directly and IsValidated is ignored.
                // Otherwise the warning is shown and any answer except No continues to the forced
                // radio choice.
                if ((radioButtonDriverAuto.IsChecked ?? false) == true) {
                    // No need to ask confirmation if system supported
                    selectedSystemFamily = GetSystemInfo().SystemFamily;
                } else if (MessageBox.Show("WARNING: forcing a driver means that your hardware is not officially supported and that you are forcing the driver to assume the type of hardware. Your system could hang and could be damaged.\r\nIf you accept the risks click YES.\r\nIf you don't accept the risks click NO.", "WARNING", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.No) {
                    if ((radioButtonDriverHP.IsChecked ?? false) == true) {
                        selectedSystemFamily = SystemFamily.HPEX48x;
                    } else if ((radioButtonDriverAcer.IsChecked ?? false) == true) {
                        selectedSystemFamily = SystemFamily.AcerH340;
                    }
                }

                // The boxes are re-enabled only after Start returns, so the LED calls cannot run
                // before the driver is started.
                if (selectedSystemFamily != SystemFamily.Undefined) {
                    LedControl.Start(selectedSystemFamily);

                    checkBoxD1Blue.IsEnabled = true;
                    checkBoxD2Blue.IsEnabled = true;
                    checkBoxD3Blue.IsEnabled = true;
                    checkBoxD4Blue.IsEnabled = true;

                    checkBoxD1Red.IsEnabled = true;
                    checkBoxD2Red.IsEnabled = true;
                    checkBoxD3Red.IsEnabled = true;
                    checkBoxD4Red.IsEnabled = true;

                    checkBoxHealthBlue.IsEnabled = true;
                    checkBoxHealthRed.IsEnabled = true;
                }
            } catch (Exception) {
                // Any exception, including one thrown by LedControl.Start, shows this message and
                // closes the window. Closing also runs Window_Closing and thus LedControl.Stop.
                MessageBox.Show("Driver could not be loaded. Please stop the \"HP MediaSmart Server Service\" to use the LightsTester.");
                Close();
            }
        }
    }
}
