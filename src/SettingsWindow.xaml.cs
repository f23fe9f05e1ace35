/*
 * Lets the user choose a serial port, auto-connect and sound options, which are loaded from and
 * saved to Properties.Settings.Default. The constructor fills the controls from the stored values,
 * and the save button writes them back and persists them.
 */
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;

namespace RalriRa
{
    /// <summary>
    /// Логика взаимодействия для SettingsWindow.xaml
    /// </summary>
    public partial class SettingsWindow : Window
    {
        public SettingsWindow()
        {
            InitializeComponent();
            
            // Each available port name is added, and the saved name is reselected after every add,
            // so it becomes the selection once that name is in the list; if the port no longer
            // exists, nothing is selected.
            foreach (string s in SerialPort.GetPortNames())
            {
                comboBox_port.Items.Add(s);
                comboBox_port.SelectedValue = Properties.Settings.Default.Com_Number;
            }

            // Boxes are only set when the stored value is true; otherwise they keep their XAML
            // state.
            if(Properties.Settings.Default.Auto_connect)
            {
                checkBox_autoconnect.IsChecked = true;
            }

            if (Properties.Settings.Default.Sound)
            {
                checkBox_sound.IsChecked = true;
            }
        }

        private void button_SaveSettings_Click(object sender, RoutedEventArgs e)
        {
            Properties.Settings.Default.Com_Number = comboBox_port.Text;
           
            if(checkBox_autoconnect.IsChecked.Value)
            {
                Properties.Settings.Default.Auto_connect = true;
            }
            else
            {
                Properties.Settings.Default.Auto_connect = false;
            }

            if(checkBox_sound.IsChecked.Value)
            {
                Properties.Settings.Default.Sound = true;
            }
            else
            {
                Properties.Settings.Default.Sound = false;
            }

            // Save persists the settings; the label then shows the user that saving happened.
            Properties.Settings.Default.Save();

            label_SavedSettings.Visibility = Visibility.Visible;
        }
    }
}
