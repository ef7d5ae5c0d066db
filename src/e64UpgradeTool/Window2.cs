/*
 * Dialog that shows deviceAddress when loaded and, when its button is clicked, stores the trimmed
 * text back there and closes. Closing it any other way leaves deviceAddress as the caller set it.
 */
using System.Windows;

namespace e64UpgradeTool
{
    // <summary>
    // Interaction logic for Window2.xaml: asks for the device address
    // </summary>
    public partial class Window2 : System.Windows.Window
    {
        public string deviceAddress;
        public string defaultDeviceAddress;

        public Window2()
        {
            this.InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            textBox1.Text = deviceAddress;
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            deviceAddress = textBox1.Text.Trim();
            // Whitespace-only input falls back to defaultDeviceAddress.
            if (deviceAddress.Length == 0)
            {
                deviceAddress = defaultDeviceAddress;
            }
            Close();
        }
    }
}
