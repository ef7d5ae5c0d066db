/*
 * Hosts the upgrade window. On load it fills the package list, shows the device address, and
 * builds one Sequence of six steps that share a single e64Context: version check, extraction,
 * upload, reset, wait and verification. The button builds the chosen package path and starts the
 * sequence on its own thread. A 100 ms DispatcherTimer then polls the progress, the current action
 * or error, and the end of the run. When the context's checkVersion or verifyVersion flag is set,
 * the timer asks the user on the UI thread and passes the answer back through VersionChecked or
 * VersionVerified.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Reflection;
using System.IO.Packaging;
using Microsoft.Win32;
using Bratazo.Tools;


namespace e64UpgradeTool
{
    // <summary>
    // Interaction logic for Window1.xaml
    // </summary>
    public partial class Window1 : System.Windows.Window
    {
        /// <summary>
        /// Created in Window_Loaded and handed to all six steps, so every step reads and writes the
        /// same state.
        /// </summary>
        private e64Context context;
        /// <summary>
        /// Built once in Window_Loaded and restarted on each button click; Start resets every
        /// step's elapsed time.
        /// </summary>
        private Bratazo.Tools.Sequence sequence;
        private System.Windows.Threading.DispatcherTimer dispatcherTimer = new System.Windows.Threading.DispatcherTimer();

        public Window1()
        {
            this.InitializeComponent();
            dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            // The timer ticks on the UI thread, so its handler can update controls and show
            // message boxes while the sequence runs on its own thread.
            dispatcherTimer.Interval = System.TimeSpan.FromMilliseconds(100);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Title = "Bacnet Upgrade Tool";
            context = new e64Context();
            string[] upgrades = context.Upgrades;
            context.manufacturerCheckEnabled = true;
            foreach (string name in upgrades)
            {
                // Only names holding both "Bacnet" and "BRATAZO" are offered, matched
                // case-sensitively. Underscores are shown as spaces, so Bacnet_BRATAZO_full
                // appears as "Bacnet BRATAZO full".
                if (name.Contains("Bacnet") && name.Contains("BRATAZO"))
                {
                    comboBox1.Items.Add(name.Replace('_', ' '));
                }
            }
            // Preselects the first entry; with no match the list stays empty and button1_Click
            // returns early.
            if (comboBox1.Items.Count > 0)
            {
                comboBox1.SelectedItem = comboBox1.Items[0];
            }
            textBox1.Text = context.Address;

            // The order matters. Extraction must fill the upload folder before the upload sends
            // its files, and the device is reset and waited on before its version is verified. The
            // first step that returns false stops the rest.
            sequence = new Sequence();
            sequence.Add(new HttpCheckFirmware(context));
            sequence.Add(new ExtractUpgradeFile(context));
            sequence.Add(new UploadFiles(context));
            sequence.Add(new HttpReset(context));
            sequence.Add(new WaitRestart(context));
            sequence.Add(new HttpVerifyFirmwareVersion(context));
        }

        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            context.Clear();
        }

        private void textBox1_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Opens the address dialog modally with the current address as both value and default,
            // then adopts whatever deviceAddress holds once it closes.
            Window2 window2 = new Window2();

            window2.deviceAddress = context.address;
            window2.defaultDeviceAddress = context.address;
            window2.ShowDialog();
            context.address = window2.deviceAddress;
            textBox1.Text = context.address;
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            if (comboBox1.SelectedItem == null)
            {
                return;
            }
            // Turns the displayed name back into the file name, so "Bacnet BRATAZO full" selects
            // <upgradePath>\Bacnet_BRATAZO_full.zip.
            string upgradeName = comboBox1.SelectedItem.ToString().Replace(' ', '_');
            try
            {
                progressBar1.Value = 0;
                label1.Content = "";
                context.upgradeFile = context.upgradePath + "\\" + upgradeName + ".zip";
                // Start returns at once and leaves the run to the sequence thread; the button
                // stays disabled until the timer sees the sequence end.
                sequence.Start();
                dispatcherTimer.Start();
                button1.IsEnabled = false;
            }
            catch
            {
            }
        }

        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            string error = null;

            bool success = true;
            // Every shown step estimates 1, so the bar rises by one sixth as each step finishes.
            progressBar1.Value = sequence.GetProgress();
            string version = null;

            // An error from any step replaces the action text, zeroes the bar and marks the run as
            // failed for the end-of-run handling below.
            if (sequence.GetCurrentError(ref error))
            {
                label1.Content = error;
                progressBar1.Value = 0;
                success = false;
            }
            else
            {
                label1.Content = sequence.GetCurrentAction();
            }
            // Once the sequence thread has ended, the timer stops. A run without error shows the
            // embedded bitmap and clears the bar and label. A failed run keeps its error text on
            // screen. Either way the button is enabled again for the next run.
            if (!sequence.IsActive())
            {
                dispatcherTimer.Stop();
                System.Windows.Media.Imaging.BitmapImage bitmapImage = new System.Windows.Media.Imaging.BitmapImage();

                if (success)
                {
                    bitmapImage.BeginInit();
                    bitmapImage.StreamSource = Assembly.GetExecutingAssembly().GetManifestResourceStream("e64UpgradeTool.Bitmap1.bmp");
                    bitmapImage.EndInit();
                    image1.Source = bitmapImage;
                    progressBar1.Value = 0;
                    label1.Content = "";
                }
                else
                {
                    image1.UpdateLayout();
                }
                button1.IsEnabled = true;
                return;
            }


            // first check version and manufacturer only allow supported firmware upgrade

            // each question is taken before its dialog opens: the timer keeps ticking while a dialog is open
            if (context.checkVersion)
            {
                context.checkVersion = false;
                System.Windows.MessageBoxResult result;
                // Without a readable version the user can only acknowledge the message, and the
                // check is answered false.
                if (!context.versionValid)
                {
                    result = System.Windows.MessageBox.Show("Version not available" + "\nPlease, check ETS Settings", "Current Firmware Version", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Question);
                    context.VersionChecked(false);
                    return;
                }
                byte[] my_version = context.Version;
                // A missing manufacturer leaves the choice to the user: Yes answers the check
                // true, No answers it false.
                if (!context.manufacturerValid)
                {
                    result = System.Windows.MessageBox.Show("Manufacturer not available" + "\nUpgrade Anyway?", "Current Firmware Version", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
                    context.VersionChecked((result == MessageBoxResult.Yes) ? true : false);
                    return;
                }
                byte[] manufacturer = context.Manufacturer;
                // Two bytes form a big-endian code: {0x00, 0xEF} gives 0xEF and {0x00, 0x01} gives
                // 1, the only codes the rules below accept.
                int manufacturerCode = manufacturer[0] << 8 | manufacturer[1];
                // The version text uses bytes 1 to 3, so {0x0B, 2, 3, 14} becomes "[2] 3.14".
                version = "[" + my_version[1].ToString() + "] " + my_version[2].ToString() + "." + my_version[3].ToString();

                // Only a first version byte of 0x09 or 0x0B continues; any other value is refused
                // with a notice.
                if (my_version[0] != 0x09 && my_version[0] != 0x0B)
                {
                    System.Windows.MessageBox.Show("No BACNET Gateway" + "\nUpgrade not applicable", "Current Firmware Version", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
                    context.VersionChecked(false);
                    return;
                }
                // The rules below combine the device byte, this tool's own assembly major version
                // and the manufacturer code. Any combination they do not match ends at the refusal
                // at the end of this block.
                if (my_version[0] == 0x09 && Assembly.GetExecutingAssembly().GetName().Version.Major > 1)
                {
                    if (manufacturerCode == 1 || manufacturerCode == 0xef)
                    {
                        // A file name containing "partial" is refused after a notice, since result
                        // becomes No whichever button was pressed; other files need an explicit
                        // Yes.
                        if (context.UpgradeFile.Contains("partial"))
                        {
                            result = System.Windows.MessageBox.Show("Found Bacnet Gateway " + version + "\n---------------------" + "\nOnly unconditional Update is allowed." + "\nPlease, select the other package!" + "\nIf you are not sure, please refer to the application note!\n", "Current Firmware Version", System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Exclamation);
                            result = MessageBoxResult.No;
                        }
                        else
                        {
                            result = System.Windows.MessageBox.Show("Found Bacnet Gateway " + version +
                                "\n---------------------" + "\nBy installing this firmware the whole configuration will be deleted and a New Installation is necessary!" +
                                "\nIf you are note sure, please refer tot he application program description (APB).\n---------------------" +
                                "\nUpgrade Device?", "Current Firmware Version", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Exclamation);
                        }
                        context.VersionChecked((result == MessageBoxResult.Yes) ? true : false);
                        return;
                    }
                }
                // For a 0x0B device with a major-1 tool, only code 0xEF is offered the full
                // package. The partial case sets No without returning and so reaches the refusal
                // below.
                if (my_version[0] == 0x0b && Assembly.GetExecutingAssembly().GetName().Version.Major == 1)
                {
                    if (manufacturerCode == 0xef)
                    {
                        if (context.UpgradeFile.Contains("partial"))
                        {
                            result = System.Windows.MessageBox.Show("Found Bacnet Gateway V" + version +
                                "\n---------------------" + "\nOnly unconditional Downgrade is allowed." +
                                "\nPlease, select the other package!" + "\nIf you are not sure, please refer to the application note!\n",
                                "Current Firmware Version", System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Exclamation);
                            result = MessageBoxResult.No;
                        }
                        else
                        {
                            result = System.Windows.MessageBox.Show("Found Bacnet Gateway V" + version +
                                "\n---------------------" + "\nBy installing this firmware (Downgrade) the whole configuration will be deleted and a New Installation is necessary!" +
                                "\nIf you are not sure, please refer to the application note!\n---------------------" +
                                "\nUpgrade Device?", "Current Firmware Version", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Exclamation);
                            context.VersionChecked((result == MessageBoxResult.Yes) ? true : false);
                            return;
                        }


                    }
                }
                // For a 0x0B device with a tool above major 1, both partial and full packages can
                // go ahead on Yes; the full one comes with a warning that the configuration is
                // lost.
                if (my_version[0] == 0x0b && Assembly.GetExecutingAssembly().GetName().Version.Major > 1)
                {
                    if (manufacturerCode == 1 || manufacturerCode == 0xef)
                    {
                        if (context.UpgradeFile.Contains("partial"))
                        {
                            result = System.Windows.MessageBox.Show("Found Bacnet Gateway V" + version +
                                "\nUpgrade Device?", "Current Firmware Version", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Exclamation);
                            context.VersionChecked((result == MessageBoxResult.Yes) ? true : false);
                            return;
                        }
                        else
                        {

                            result = System.Windows.MessageBox.Show("Found Bacnet Gateway V" + version +
                                "\n---------------------" + "\nBy installing this firmware the whole configuration will be deleted and a New Installation is necessary!" +
                                "\nIf you are not sure, please refer to the application note!\n---------------------" +
                                "\nUpgrade Device?", "Current Firmware Version", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Exclamation);
                            context.VersionChecked((result == MessageBoxResult.Yes) ? true : false);
                            return;
                        }
                    }

                }
                // Every case not answered above is passed on as false.
                result = System.Windows.MessageBoxResult.No;

                context.VersionChecked((result == MessageBoxResult.Yes) ? true : false);
                return;
            }
            // Set for the final step: the version read after the restart is shown, and the outcome
            // goes back through VersionVerified.
            if (context.verifyVersion)
            {
                context.verifyVersion = false;
                byte[] my_version = context.Version;
                System.Windows.MessageBoxResult result;
                if (!context.versionValid)
                {
                    // With no readable version the message depends on the package. After a full
                    // package the device is reported as set to default; after a partial one the
                    // user is asked to check the device. Both answer false.
                    if (!context.UpgradeFile.Contains("partial"))
                    {
                        result = System.Windows.MessageBox.Show("Device has been set to default." + " Please, reprogram with ETS", "Verify Firmware Version", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
                        context.VersionVerified(false);
                        return;
                    }
                    else
                    {
                        result = System.Windows.MessageBox.Show("Version not available" +
                            "\nPlease check device", "Verify Firmware Version", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
                        context.VersionVerified(false);
                        return;
                    }
                }
                // The same device test as before the upgrade, now applied to the version read
                // after the restart.
                if (my_version[0] != 0x09 && my_version[0] != 0x0B)
                {
                    System.Windows.MessageBox.Show("No Bacnet Gateway" + "\nPlease check device", "Verify Firmware Version", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
                    context.VersionVerified(false);
                    return;
                }
                // Only bytes 2 and 3 are shown here, so {0x0B, 2, 3, 14} gives "3.14".
                version = my_version[2].ToString() + "." + my_version[3].ToString();

                result = System.Windows.MessageBox.Show("Found Bacnet V " + version, "Verify Firmware Version", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
                // The box offers only OK, and the verification is answered true when it returns
                // OK.
                context.VersionVerified((result == MessageBoxResult.OK) ? true : false);
            }
        }

    }
}
