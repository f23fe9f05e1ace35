/*
 * Reads and writes numbered profiles on a device over a serial port. Each profile has up to eight
 * stages of three numeric fields (_rN, _lN, _tN), and the window keeps profile names and a preheat
 * choice in application settings. Every request starts with EOT and the text "0011", then either a
 * key and ENQ for a read, or STX, payload, ETX and an XOR check byte for a write. GetAnswer waits
 * briefly, reads whatever has arrived, counts ACK replies in send_ok and passes checked STX
 * replies to ResponseData, which fills the controls and counts parsed values in indata_count. A
 * per-frame rendering handler chains the stage checkboxes so stage N+1 can be on only while stage
 * N is, while SetProfileStart and SetProfileEnd bracket each exchange for outside subscribers.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.IO.Ports;

namespace RalriRa
{
    /// <summary>
    /// Interaction logic for ProfilesWindow.xaml
    /// </summary>
    public partial class ProfilesWindow : Window
    {
        /// <summary>
        /// Number of replies ResponseData has parsed. The profile selection handler zeroes it
        /// before each read pass and expects it to reach 24, one per stage field.
        /// </summary>
        public int indata_count;
        /// <summary>
        /// The constructor replaces this instance with the caller's port. The window writes to and
        /// reads from that port but never opens or closes it.
        /// </summary>
        public SerialPort port = new SerialPort();
        /// <summary>
        /// ASCII control characters that frame the protocol: EOT starts every request, STX opens a
        /// data block, ETX ends it, and ENQ ends a read request.
        /// </summary>
        char STX = (char)0x02;
        char ETX = (char)0x03;
        char EOT = (char)0x04;
        char ENQ = (char)0x05;
        /// <summary>
        /// Counts replies whose first byte is ACK (0x06); GetAnswer increments it. Each caller
        /// zeroes it, sends a batch of writes, then compares it with the number of writes in that
        /// batch.
        /// </summary>
        private int send_ok = 0;

        public ProfilesWindow(SerialPort port)
        {
            InitializeComponent();
            this.port = port;
            // CompositionTarget.Rendering fires once per rendered frame, so the stage enabling
            // logic runs continuously. The Closed handler removes it so the static event no longer
            // holds this window after it closes.
            System.Windows.Media.CompositionTarget.Rendering += CompositionTarget_Rendering;
            this.Closed += (sender, e) => System.Windows.Media.CompositionTarget.Rendering -= CompositionTarget_Rendering;

            // Starts in the preheat-off state, then restores the saved combo indices and the
            // enabled button if preheat was switched on in an earlier session.
            checkBox_preheat.IsChecked = false;
            Button_PreheatON.IsEnabled = false;
            comboBox_preheat_profile.SelectedIndex = -1;
            comboBox_preheat_temp.SelectedIndex = -1;

            if (Properties.Settings.Default.PreheatOn)
            {
                checkBox_preheat.IsChecked = true;
                comboBox_preheat_profile.SelectedIndex =  Properties.Settings.Default.preheatProfile;
                comboBox_preheat_temp.SelectedIndex = Properties.Settings.Default.preheat_temp;
                Button_PreheatON.IsEnabled = true;
            }
            // The Hb value is read once the window has loaded, while the profile list is filled
            // right away from saved names.
            this.Loaded += Window_Loaded;
            getProfiles();
        }

        /// <summary>
        /// Sends an Hb read request without a check byte. If the reply passes CalCheckSum,
        /// ResponseData sets _HB.Value from it.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            SetProfileStart?.Invoke(this, EventArgs.Empty);
            port.Write(EOT + "0011Hb" + ENQ);
            GetAnswer();
            SetProfileEnd?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Raised before and after the serial exchanges in this window. Nothing in this class
        /// subscribes, so any reaction to them belongs to the owner.
        /// </summary>
        public event EventHandler SetProfileStart;
        public event EventHandler SetProfileEnd;
        /// <summary>
        /// Rebuilds the list from saved names, so list indices match profile numbers only when
        /// profile 0 is shown. With preheatProfile 0, item 0 is left out and list index i stands
        /// for profile i + 1. With preheatProfile 1, profile 9 is left out instead and indices
        /// match. The other handlers undo this shift through their local preheat variable. Clearing
        /// the items also drops the selection.
        /// </summary>
        private void getProfiles()
        {
            _prof_num.Items.Clear();
            textBox_profileName.Text = "";

            // Profile 0 is listed when preheat is off or when preheat uses combo index 1 (profile
            // 9). With any other stored index, such as 0, it is hidden.
            if (!Properties.Settings.Default.PreheatOn || Properties.Settings.Default.preheatProfile == 1)
            {
                _prof_num.Items.Add("0 — " + Properties.Settings.Default.prof0name);
            }

            _prof_num.Items.Add("1 — " + Properties.Settings.Default.prof1name);
            _prof_num.Items.Add("2 — " + Properties.Settings.Default.prof2name);
            _prof_num.Items.Add("3 — " + Properties.Settings.Default.prof3name);
            _prof_num.Items.Add("4 — " + Properties.Settings.Default.prof4name);
            _prof_num.Items.Add("5 — " + Properties.Settings.Default.prof5name);
            _prof_num.Items.Add("6 — " + Properties.Settings.Default.prof6name);
            _prof_num.Items.Add("7 — " + Properties.Settings.Default.prof7name);
            _prof_num.Items.Add("8 — " + Properties.Settings.Default.prof8name);

            // Profile 9 is listed only when preheat is off or preheat uses combo index 0 (profile
            // 0).
            if (!Properties.Settings.Default.PreheatOn || Properties.Settings.Default.preheatProfile == 0)
            {
                _prof_num.Items.Add("9 — " + Properties.Settings.Default.prof9name);
            }
        }

        /// <summary>
        /// Same Hb request as Window_Loaded, but it first waits 100 ms and discards both port
        /// buffers so stale bytes are not read as the reply, then waits another 100 ms before
        /// raising SetProfileEnd.
        /// </summary>
        private void getHb()
        {
            SetProfileStart?.Invoke(this, EventArgs.Empty);
            System.Threading.Thread.Sleep(100);
            port.DiscardOutBuffer();
            port.DiscardInBuffer();
            port.Write(EOT + "0011Hb" + ENQ);
            GetAnswer();
            System.Threading.Thread.Sleep(100);
            SetProfileEnd?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Derives every stage control's state from the current selection and checkboxes, once per
        /// frame. With no profile selected, all controls are disabled and all stages unchecked.
        /// Then, for each stage N in order, an unchecked box unchecks and disables stage N+1, sets
        /// _rN to -0.01 and disables and hides the three fields. Because the stages are handled
        /// from 1 to 8 in one pass, unchecking stage 3 clears stages 4 through 8 in the same frame.
        /// </summary>
        void CompositionTarget_Rendering(object sender, EventArgs e)
        {
            if (_prof_num.SelectedItem == null)
            {
                button_WriteProfile.IsEnabled = false;
                textBox_profileName.IsEnabled = false;

                checkBox_stage_1.IsEnabled = false;
                checkBox_stage_1.IsChecked = false;
                checkBox_stage_2.IsEnabled = false;
                checkBox_stage_2.IsChecked = false;
                checkBox_stage_3.IsEnabled = false;
                checkBox_stage_3.IsChecked = false;
                checkBox_stage_4.IsEnabled = false;
                checkBox_stage_4.IsChecked = false;
                checkBox_stage_5.IsEnabled = false;
                checkBox_stage_5.IsChecked = false;
                checkBox_stage_6.IsEnabled = false;
                checkBox_stage_6.IsChecked = false;
                checkBox_stage_7.IsEnabled = false;
                checkBox_stage_7.IsChecked = false;
                checkBox_stage_8.IsEnabled = false;
                checkBox_stage_8.IsChecked = false;
            }
            else
            {
                button_WriteProfile.IsEnabled = true;
                textBox_profileName.IsEnabled = true;
                checkBox_stage_1.IsEnabled = true;
                checkBox_stage_2.IsEnabled = true;
                checkBox_stage_3.IsEnabled = true;
                checkBox_stage_4.IsEnabled = true;
                checkBox_stage_5.IsEnabled = true;
                checkBox_stage_6.IsEnabled = true;
                checkBox_stage_7.IsEnabled = true;
                checkBox_stage_8.IsEnabled = true;
            }


            // Comparing with "!= true" also treats a null (indeterminate) checkbox state as
            // unchecked.
            if (checkBox_stage_1.IsChecked != true)
            {
                checkBox_stage_2.IsChecked = false;
                checkBox_stage_2.IsEnabled = false;
                // -0.01 is the value ResponseData treats as an inactive stage. It is also the
                // value button_WriteProfile_Click sends for this stage while it stays unchecked.
                _r1.Value = -0.01;
                _r1.IsEnabled = false;
                _l1.IsEnabled = false;
                _t1.IsEnabled = false;
                // A transparent foreground hides the numbers while the controls keep their place
                // in the layout.
                _r1.Foreground = Brushes.Transparent;
                _l1.Foreground = Brushes.Transparent;
                _t1.Foreground = Brushes.Transparent;
            }
            else
            {
                checkBox_stage_2.IsEnabled = true;
                _r1.IsEnabled = true;
                _l1.IsEnabled = true;
                _t1.IsEnabled = true;
                _r1.Foreground = Brushes.Black;
                _l1.Foreground = Brushes.Black;
                _t1.Foreground = Brushes.Black;
            }

            if (checkBox_stage_2.IsChecked != true)
            {
                checkBox_stage_3.IsChecked = false;
                checkBox_stage_3.IsEnabled = false;
                _r2.Value = -0.01;
                _r2.IsEnabled = false;
                _l2.IsEnabled = false;
                _t2.IsEnabled = false;

                _r2.Foreground = Brushes.Transparent;
                _l2.Foreground = Brushes.Transparent;
                _t2.Foreground = Brushes.Transparent;
            }
            else
            {
                checkBox_stage_3.IsEnabled = true;
                _r2.IsEnabled = true;
                _l2.IsEnabled = true;
                _t2.IsEnabled = true;

                _r2.Foreground = Brushes.Black;
                _l2.Foreground = Brushes.Black;
                _t2.Foreground = Brushes.Black;
            }
            if (checkBox_stage_3.IsChecked != true)
            {
                checkBox_stage_4.IsChecked = false;
                checkBox_stage_4.IsEnabled = false;
                _r3.Value = -0.01;
                _r3.IsEnabled = false;
                _l3.IsEnabled = false;
                _t3.IsEnabled = false;

                _r3.Foreground = Brushes.Transparent;
                _l3.Foreground = Brushes.Transparent;
                _t3.Foreground = Brushes.Transparent;
            }
            else
            {
                checkBox_stage_4.IsEnabled = true;
                _r3.IsEnabled = true;
                _l3.IsEnabled = true;
                _t3.IsEnabled = true;

                _r3.Foreground = Brushes.Black;
                _l3.Foreground = Brushes.Black;
                _t3.Foreground = Brushes.Black;
            }
            if (checkBox_stage_4.IsChecked != true)
            {
                checkBox_stage_5.IsChecked = false;
                checkBox_stage_5.IsEnabled = false;
                _r4.Value = -0.01;
                _r4.IsEnabled = false;
                _l4.IsEnabled = false;
                _t4.IsEnabled = false;

                _r4.Foreground = Brushes.Transparent;
                _l4.Foreground = Brushes.Transparent;
                _t4.Foreground = Brushes.Transparent;
            }
            else
            {
                checkBox_stage_5.IsEnabled = true;
                _r4.IsEnabled = true;
                _l4.IsEnabled = true;
                _t4.IsEnabled = true;

                _r4.Foreground = Brushes.Black;
                _l4.Foreground = Brushes.Black;
                _t4.Foreground = Brushes.Black;
            }
            if (checkBox_stage_5.IsChecked != true)
            {
                checkBox_stage_6.IsChecked = false;
                checkBox_stage_6.IsEnabled = false;
                _r5.Value = -0.01;
                _r5.IsEnabled = false;
                _l5.IsEnabled = false;
                _t5.IsEnabled = false;

                _r5.Foreground = Brushes.Transparent;
                _l5.Foreground = Brushes.Transparent;
                _t5.Foreground = Brushes.Transparent;
            }
            else
            {
                checkBox_stage_6.IsEnabled = true;
                _r5.IsEnabled = true;
                _l5.IsEnabled = true;
                _t5.IsEnabled = true;

                _r5.Foreground = Brushes.Black;
                _l5.Foreground = Brushes.Black;
                _t5.Foreground = Brushes.Black;
            }
            if (checkBox_stage_6.IsChecked != true)
            {
                checkBox_stage_7.IsChecked = false;
                checkBox_stage_7.IsEnabled = false;
                _r6.Value = -0.01;
                _r6.IsEnabled = false;
                _l6.IsEnabled = false;
                _t6.IsEnabled = false;

                _r6.Foreground = Brushes.Transparent;
                _l6.Foreground = Brushes.Transparent;
                _t6.Foreground = Brushes.Transparent;
            }
            else
            {
                checkBox_stage_7.IsEnabled = true;
                _r6.IsEnabled = true;
                _l6.IsEnabled = true;
                _t6.IsEnabled = true;

                _r6.Foreground = Brushes.Black;
                _l6.Foreground = Brushes.Black;
                _t6.Foreground = Brushes.Black;
            }
            if (checkBox_stage_7.IsChecked != true)
            {
                checkBox_stage_8.IsChecked = false;
                checkBox_stage_8.IsEnabled = false;
                _r7.Value = -0.01;
                _r7.IsEnabled = false;
                _l7.IsEnabled = false;
                _t7.IsEnabled = false;

                _r7.Foreground = Brushes.Transparent;
                _l7.Foreground = Brushes.Transparent;
                _t7.Foreground = Brushes.Transparent;
            }
            else
            {
                checkBox_stage_8.IsEnabled = true;
                _r7.IsEnabled = true;
                _l7.IsEnabled = true;
                _t7.IsEnabled = true;

                _r7.Foreground = Brushes.Black;
                _l7.Foreground = Brushes.Black;
                _t7.Foreground = Brushes.Black;
            }
            // Stage 8 has no following checkbox, so only its own three fields change here.
            if (checkBox_stage_8.IsChecked != true)
            {
                _r8.Value = -0.01;
                _r8.IsEnabled = false;
                _l8.IsEnabled = false;
                _t8.IsEnabled = false;

                _r8.Foreground = Brushes.Transparent;
                _l8.Foreground = Brushes.Transparent;
                _t8.Foreground = Brushes.Transparent;
            }
            else
            {
                _r8.IsEnabled = true;
                _l8.IsEnabled = true;
                _t8.IsEnabled = true;

                _r8.Foreground = Brushes.Black;
                _l8.Foreground = Brushes.Black;
                _t8.Foreground = Brushes.Black;
            }

        }

        /// <summary>
        /// Stores the name box under the selected profile's settings name, then writes all 24 stage
        /// fields to the device. preheat is 1 only when profile 0 is hidden, so list index +
        /// preheat gives the profile number. For example, with preheatProfile 0, list index 4
        /// matches (5 - preheat) and sets prof5name. No "ch" request is sent here; the last one
        /// came from _prof_num_SelectionChanged when the profile was selected.
        /// </summary>
        private void button_WriteProfile_Click(object sender, RoutedEventArgs e)
        {
            // _HB stays disabled for the whole write and is enabled again at the end.
            _HB.IsEnabled = false;
            SetProfileStart?.Invoke(this, EventArgs.Empty);
            int preheat = 0;

            if (Properties.Settings.Default.PreheatOn && Properties.Settings.Default.preheatProfile == 0)
            {preheat++;}

            // Index 0 means profile 0 only while profile 0 is listed. When preheat is 1, index 0
            // means profile 1 and the (1 - preheat) check below handles it.
            if(_prof_num.SelectedIndex == 0 && preheat !=1){
            Properties.Settings.Default.prof0name = textBox_profileName.Text;
            }
            if (_prof_num.SelectedIndex == (1 - preheat) ){
                Properties.Settings.Default.prof1name = textBox_profileName.Text;
            }
            if (_prof_num.SelectedIndex == (2 - preheat))
            {
                Properties.Settings.Default.prof2name = textBox_profileName.Text;
            }
            if (_prof_num.SelectedIndex == (3 - preheat))
            {
                Properties.Settings.Default.prof3name = textBox_profileName.Text;
            }
            if (_prof_num.SelectedIndex == (4 - preheat))
            {
                Properties.Settings.Default.prof4name = textBox_profileName.Text;
            }
            if (_prof_num.SelectedIndex == (5 - preheat))
            {
                Properties.Settings.Default.prof5name = textBox_profileName.Text;
            }
            if (_prof_num.SelectedIndex == (6 - preheat))
            {
                Properties.Settings.Default.prof6name = textBox_profileName.Text;
            }
            if (_prof_num.SelectedIndex == (7 - preheat))
            {
                Properties.Settings.Default.prof7name = textBox_profileName.Text;
            }
            if (_prof_num.SelectedIndex == (8 - preheat))
            {
                Properties.Settings.Default.prof8name = textBox_profileName.Text;
            }
            if (_prof_num.SelectedIndex == (9 - preheat))
            {
                Properties.Settings.Default.prof9name = textBox_profileName.Text;
            }

            System.Threading.Thread.Sleep(100);
            // Up to five attempts. Each one resets send_ok and sends the 24 writes in stage order
            // with a GetAnswer after each. Setting i to 5 ends the loop once all 24 were
            // acknowledged.
            for (int i = 0; i < 5; i++)
            {
                send_ok = 0;
                // Payload is the two-character key, the value text and ETX. Convert.ToString uses
                // the current culture, so a decimal comma is replaced with a point. For example,
                // 1.5 on a comma locale gives "1,5", which becomes "r11.5" + ETX, and GetCheckByte
                // XORs that payload for the trailing byte.
                string s = "r1" + Convert.ToString(_r1.Value).Replace(",", ".") + ETX;
                port.Write(EOT + "0011" + STX + s + GetCheckByte(s));
                GetAnswer();
                s = "l1" + Convert.ToString(_l1.Value).Replace(",", ".") + ETX;
                port.Write(EOT + "0011" + STX + s + GetCheckByte(s));
                GetAnswer();
                s = "t1" + Convert.ToString(_t1.Value).Replace(",", ".") + ETX;
                port.Write(EOT + "0011" + STX + s + GetCheckByte(s));
                GetAnswer();
                s = "r2" + Convert.ToString(_r2.Value).Replace(",", ".") + ETX;
                port.Write(EOT + "0011" + STX + s + GetCheckByte(s));
                GetAnswer();
                s = "l2" + Convert.ToString(_l2.Value).Replace(",", ".") + ETX;
                port.Write(EOT + "0011" + STX + s + GetCheckByte(s));
                GetAnswer();
                s = "t2" + Convert.ToString(_t2.Value).Replace(",", ".") + ETX;
                port.Write(EOT + "0011" + STX + s + GetCheckByte(s));
                GetAnswer();
                s = "r3" + Convert.ToString(_r3.Value).Replace(",", ".") + ETX;
                port.Write(EOT + "0011" + STX + s + GetCheckByte(s));
                GetAnswer();
                s = "l3" + Convert.ToString(_l3.Value).Replace(",", ".") + ETX;
                port.Write(EOT + "0011" + STX + s + GetCheckByte(s));
                GetAnswer();
                s = "t3" + Convert.ToString(_t3.Value).Replace(",", ".") + ETX;
                port.Write(EOT + "0011" + STX + s + GetCheckByte(s));
                GetAnswer();
                s = "r4" + Convert.ToString(_r4.Value).Replace(",", ".") + ETX;
                port.Write(EOT + "0011" + STX + s + GetCheckByte(s));
                GetAnswer();
                s = "l4" + Convert.ToString(_l4.Value).Replace(",", ".") + ETX;
                port.Write(EOT + "0011" + STX + s + GetCheckByte(s));
                GetAnswer();
                s = "t4" + Convert.ToString(_t4.Value).Replace(",", ".") + ETX;
                port.Write(EOT + "0011" + STX + s + GetCheckByte(s));
                GetAnswer();
                s = "r5" + Convert.ToString(_r5.Value).Replace(",", ".") + ETX;
                port.Write(EOT + "0011" + STX + s + GetCheckByte(s));
                GetAnswer();
                s = "l5" + Convert.ToString(_l5.Value).Replace(",", ".") + ETX;
                port.Write(EOT + "0011" + STX + s + GetCheckByte(s));
                GetAnswer();
                s = "t5" + Convert.ToString(_t5.Value).Replace(",", ".") + ETX;
                port.Write(EOT + "0011" + STX + s + GetCheckByte(s));
                GetAnswer();
                s = "r6" + Convert.ToString(_r6.Value).Replace(",", ".") + ETX;
                port.Write(EOT + "0011" + STX + s + GetCheckByte(s));
                GetAnswer();
                s = "l6" + Convert.ToString(_l6.Value).Replace(",", ".") + ETX;
                port.Write(EOT + "0011" + STX + s + GetCheckByte(s));
                GetAnswer();
                s = "t6" + Convert.ToString(_t6.Value).Replace(",", ".") + ETX;
                port.Write(EOT + "0011" + STX + s + GetCheckByte(s));
                GetAnswer();
                s = "r7" + Convert.ToString(_r7.Value).Replace(",", ".") + ETX;
                port.Write(EOT + "0011" + STX + s + GetCheckByte(s));
                GetAnswer();
                s = "l7" + Convert.ToString(_l7.Value).Replace(",", ".") + ETX;
                port.Write(EOT + "0011" + STX + s + GetCheckByte(s));
                GetAnswer();
                s = "t7" + Convert.ToString(_t7.Value).Replace(",", ".") + ETX;
                port.Write(EOT + "0011" + STX + s + GetCheckByte(s));
                GetAnswer();
                s = "r8" + Convert.ToString(_r8.Value).Replace(",", ".") + ETX;
                port.Write(EOT + "0011" + STX + s + GetCheckByte(s));
                GetAnswer();
                s = "l8" + Convert.ToString(_l8.Value).Replace(",", ".") + ETX;
                port.Write(EOT + "0011" + STX + s + GetCheckByte(s));
                GetAnswer();
                s = "t8" + Convert.ToString(_t8.Value).Replace(",", ".") + ETX;
                port.Write(EOT + "0011" + STX + s + GetCheckByte(s));
                GetAnswer();
                System.Threading.Thread.Sleep(100);
                // An ACK that arrives after GetAnswer's 40 ms wait is missed by that call and
                // lands in a later read, so a slow device can fall short of 24 and trigger another
                // full attempt.
                if (send_ok == 24) { i = 5; }
            }
                // Only the count from the last attempt decides which message is shown.
                if (send_ok != 24)
                {
                    MessageBox.Show("Write profile ERROR!", "Alert", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show("Profile write succesfully!", "Alert", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            // Zeroed so the next single-write check in _HB_ValueChanged starts from zero.
            // getProfiles then shows the new name but clears the selection.
            send_ok = 0; 
            SetProfileEnd?.Invoke(this, EventArgs.Empty);
            _HB.IsEnabled = true;
            getProfiles();
        }

        /// <summary>
        /// Checking the box only enables the profile combo. Nothing is stored or sent until
        /// Button_PreheatON_Click.
        /// </summary>
        private void CheckBox_preheat_Checked(object sender, RoutedEventArgs e)
        {
            comboBox_preheat_profile.IsEnabled = true;
        }

        /// <summary>
        /// Unchecking turns preheat off in settings at once and rebuilds the list so the hidden
        /// profile reappears. No request goes to the device here, even though the start and end
        /// events are raised.
        /// </summary>
        private void CheckBox_preheat_Unchecked(object sender, RoutedEventArgs e)
        {
            SetProfileStart?.Invoke(this, EventArgs.Empty);
            comboBox_preheat_temp.IsEnabled = false;
            comboBox_preheat_profile.IsEnabled = false;
            Properties.Settings.Default.PreheatOn = false;
            Button_PreheatON.IsEnabled = false;
            // Setting both indices to -1 also raises their SelectionChanged handlers, which enable
            // the temperature combo and the button again; the explicit disables above are
            // overridden for those two.
            comboBox_preheat_profile.SelectedIndex = -1;
            comboBox_preheat_temp.SelectedIndex = -1;
            getProfiles();
            SetProfileEnd?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// First link of the enable chain: choosing a preheat profile enables the temperature
        /// combo, and choosing a temperature enables the preheat button.
        /// </summary>
        private void ComboBox_preheat_profile_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            comboBox_preheat_temp.IsEnabled = true;
        }

        private void comboBox_preheat_temp_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Button_PreheatON.IsEnabled = true;  
        }

        /// <summary>
        /// After the user confirms, renames profile 0 (combo index 0) or profile 9 (combo index 1)
        /// and sends it a "ch" write, then writes four fixed stage values with up to five attempts.
        /// The preheat settings are saved after the result message whether or not the writes
        /// succeeded, and getProfiles then hides the chosen profile.
        /// </summary>
        private void Button_PreheatON_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("En: Preheating is a software function. When it is turned on, the profile you selected will be renamed, configured, and hidden.\n\nRU: Преднагрев - это программная функция. При ее включении, выбранный вами профиль будет переименован, настроен и скрыт.", "Are you shure?", MessageBoxButton.YesNo, MessageBoxImage.Question)== MessageBoxResult.Yes)
            {
            SetProfileStart?.Invoke(this, EventArgs.Empty);
                // This branch follows the profile chosen in the combo, which is stored as
                // preheatProfile after the writes.
                if (comboBox_preheat_profile.SelectedIndex == 0)
                {
                    Properties.Settings.Default.prof0name = "Only Bottom (20 min)";
                    System.Threading.Thread.Sleep(100);
                    port.DiscardOutBuffer();
                    port.DiscardInBuffer();
                    // Check byte for "ch0" + ETX: 0x63 ^ 0x68 ^ 0x30 ^ 0x03 = 0x38. No GetAnswer
                    // follows this write, so any reply stays in the input buffer until the first
                    // GetAnswer in the loop below reads it.
                    port.Write(EOT + "0011" + STX + "ch0" + ETX + GetCheckByte("ch0" + ETX));
                }
                if (comboBox_preheat_profile.SelectedIndex == 1)
                {
                    Properties.Settings.Default.prof9name = "Only Bottom (20 min)";
                    System.Threading.Thread.Sleep(100);
                    port.DiscardOutBuffer();
                    port.DiscardInBuffer();
                    port.Write(EOT + "0011" + STX + "ch9" + ETX + GetCheckByte("ch9" + ETX));
                }
                System.Threading.Thread.Sleep(100);
                for (int i = 0; i < 5; i++)
                {
                    send_ok = 0;

                    // Four fixed payloads: r1 "1", l1 "25", t1 "1200", and r2 "-0.01", the value
                    // ResponseData reads as an inactive stage 2. Success therefore means exactly
                    // four ACKs.
                    string s = "r11" + ETX;
                    port.Write(EOT + "0011" + STX + s + GetCheckByte(s));
                    GetAnswer();
                    s = "l125" + ETX;
                    port.Write(EOT + "0011" + STX + s + GetCheckByte(s));
                    GetAnswer();
                    s = "t11200"  + ETX;
                    port.Write(EOT + "0011" + STX + s + GetCheckByte(s));
                    GetAnswer();
                    s = "r2-0.01" + ETX;
                    port.Write(EOT + "0011" + STX + s + GetCheckByte(s));
                    GetAnswer();

                    System.Threading.Thread.Sleep(100);
                    if (send_ok == 4) { i = 5; }
                }
                if (send_ok != 4)
                {
                    MessageBox.Show("Write profile ERROR!", "Alert", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show("Preheat is enabled!", "Alert", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                send_ok = 0;
                Properties.Settings.Default.PreheatOn = true;
                // The combo index is stored, not the profile number. getProfiles and the preheat
                // offset treat 0 as profile 0 and 1 as profile 9.
                Properties.Settings.Default.preheatProfile = comboBox_preheat_profile.SelectedIndex;
                Properties.Settings.Default.preheat_temp = comboBox_preheat_temp.SelectedIndex;
                getProfiles();
                SetProfileEnd?.Invoke(this, EventArgs.Empty);
            }
        }

        

        /// <summary>
        /// Loads the selected profile. It shows the saved name, sends "ch" with the profile number,
        /// and if the reply starts with ACK, reads all 24 stage fields with ENQ requests. Up to
        /// five attempts run; the loop ends early only when the ACK came back and indata_count
        /// reached 24. On failure no message appears and the fields keep whatever was parsed.
        /// </summary>
        private void _prof_num_SelectionChanged(object sender, RoutedEventArgs e)
        {
            _HB.IsEnabled = false;
            SetProfileStart?.Invoke(this, EventArgs.Empty);
            int preheat = 0;
            if (Properties.Settings.Default.PreheatOn && Properties.Settings.Default.preheatProfile == 0)
            { preheat++; }

            // -1 occurs while getProfiles clears the list. The early return still raises
            // SetProfileEnd and re-enables _HB so each start has a matching end.
            if (_prof_num.SelectedIndex == -1)
            {
                SetProfileEnd?.Invoke(this, EventArgs.Empty);
                _HB.IsEnabled = true;
                return;
            }

            // When preheat is 1, index 0 first loads prof0name and then the (1 - preheat) check
            // overwrites it with prof1name. These checks must stay in this order.
            if (_prof_num.SelectedIndex == 0)
            {
                textBox_profileName.Text = Properties.Settings.Default.prof0name;
            }
            if (_prof_num.SelectedIndex == (1 - preheat))
            {
                textBox_profileName.Text = Properties.Settings.Default.prof1name;
            }
            if (_prof_num.SelectedIndex == (2 - preheat))
            {
                textBox_profileName.Text = Properties.Settings.Default.prof2name;
            }
            if (_prof_num.SelectedIndex == (3 - preheat))
            {
                textBox_profileName.Text = Properties.Settings.Default.prof3name;
            }
            if (_prof_num.SelectedIndex == (4 - preheat))
            {
                textBox_profileName.Text = Properties.Settings.Default.prof4name;
            }
            if (_prof_num.SelectedIndex == (5 - preheat))
            {
                textBox_profileName.Text = Properties.Settings.Default.prof5name;
            }
            if (_prof_num.SelectedIndex == (6 - preheat))
            {
                textBox_profileName.Text = Properties.Settings.Default.prof6name;
            }
            if (_prof_num.SelectedIndex == (7 - preheat))
            {
                textBox_profileName.Text = Properties.Settings.Default.prof7name;
            }
            if (_prof_num.SelectedIndex == (8 - preheat))
            {
                textBox_profileName.Text = Properties.Settings.Default.prof8name;
            }
            if (_prof_num.SelectedIndex == (9 - preheat))
            {
                textBox_profileName.Text = Properties.Settings.Default.prof9name;
            }
            // Bytes left from an earlier late reply are dropped so they are not taken as the
            // answer to "ch".
            System.Threading.Thread.Sleep(100);
            port.DiscardOutBuffer();
            port.DiscardInBuffer();
            for (int i = 0; i < 5; i++)
            {
                // The profile number is the list index plus preheat. For example, with preheat 1
                // and SelectedIndex 2, the payload is "ch3" + ETX followed by its XOR check byte.
                port.Write(EOT + "0011" + STX + "ch" + (_prof_num.SelectedIndex + preheat) + ETX + GetCheckByte("ch" + (_prof_num.SelectedIndex + preheat) + ETX));
                System.Threading.Thread.Sleep(100);
                // Reads only what arrived within the 100 ms wait. A slower reply is left for a
                // later read and this attempt is retried.
                int bytes = port.BytesToRead;
                byte[] comBuffer = new byte[bytes];
                port.Read(comBuffer, 0, bytes);
                // "\x06" is ACK. Only the first byte is tested, so anything after it in the buffer
                // is ignored.
                if (System.Text.Encoding.ASCII.GetString(comBuffer).StartsWith("\x06"))
                {
                    // Reset per attempt so the 24 test counts only this pass. r1 must be read
                    // first because ResponseData clears all stage checkboxes when r1 arrives.
                    indata_count = 0;
                    port.Write(EOT + "0011r1" + ENQ);
                    GetAnswer();
                    port.Write(EOT + "0011l1" + ENQ);
                    GetAnswer();
                    port.Write(EOT + "0011t1" + ENQ);
                    GetAnswer();
                    port.Write(EOT + "0011r2" + ENQ);
                    GetAnswer();
                    port.Write(EOT + "0011l2" + ENQ);
                    GetAnswer();
                    port.Write(EOT + "0011t2" + ENQ);
                    GetAnswer();
                    port.Write(EOT + "0011r3" + ENQ);
                    GetAnswer();
                    port.Write(EOT + "0011l3" + ENQ);
                    GetAnswer();
                    port.Write(EOT + "0011t3" + ENQ);
                    GetAnswer();
                    port.Write(EOT + "0011r4" + ENQ);
                    GetAnswer();
                    port.Write(EOT + "0011l4" + ENQ);
                    GetAnswer();
                    port.Write(EOT + "0011t4" + ENQ);
                    GetAnswer();
                    port.Write(EOT + "0011r5" + ENQ);
                    GetAnswer();
                    port.Write(EOT + "0011l5" + ENQ);
                    GetAnswer();
                    port.Write(EOT + "0011t5" + ENQ);
                    GetAnswer();
                    port.Write(EOT + "0011r6" + ENQ);
                    GetAnswer();
                    port.Write(EOT + "0011l6" + ENQ);
                    GetAnswer();
                    port.Write(EOT + "0011t6" + ENQ);
                    GetAnswer();
                    port.Write(EOT + "0011r7" + ENQ);
                    GetAnswer();
                    port.Write(EOT + "0011l7" + ENQ);
                    GetAnswer();
                    port.Write(EOT + "0011t7" + ENQ);
                    GetAnswer();
                    port.Write(EOT + "0011r8" + ENQ);
                    GetAnswer();
                    port.Write(EOT + "0011l8" + ENQ);
                    GetAnswer();
                    port.Write(EOT + "0011t8" + ENQ);
                    GetAnswer();
                    System.Threading.Thread.Sleep(100);
                    if (indata_count == 24) { i = 5; }
                }
            } 
            SetProfileEnd?.Invoke(this, EventArgs.Empty);
            _HB.IsEnabled = true;
        }

        /// <summary>
        /// Waits a fixed 40 ms, then reads every byte already buffered without looking for a frame
        /// end, so one read can hold part of a reply or several. A leading ACK increments send_ok.
        /// If the bytes pass CalCheckSum and start with STX, the text goes to ResponseData. A lone
        /// ACK byte fails CalCheckSum (XOR over no bytes is 0, not 0x06), so it only counts in
        /// send_ok.
        /// </summary>
        private void GetAnswer()
        {
            
            System.Threading.Thread.Sleep(40);
            string InString = "";
            int bytes = port.BytesToRead;
            byte[] comBuffer = new byte[bytes];
            port.Read(comBuffer, 0, bytes);
            if (System.Text.Encoding.ASCII.GetString(comBuffer).StartsWith("\x06"))
            {
                send_ok++; 
            }
            // With no bytes read, CalCheckSum returns false and InString stays empty, so nothing
            // is parsed.
            if (CalCheckSum(comBuffer, bytes))
            {
                InString = System.Text.Encoding.ASCII.GetString(comBuffer);
            }
            if (InString.StartsWith(STX.ToString())) { ResponseData(InString); }
        }

        public void ResponseData(string incoming)
        {
            double incoming_value = 0;
            int start = incoming.IndexOf(STX.ToString());
            // Only replies with STX at index 0 are parsed, matching the StartsWith test in
            // GetAnswer.
            if (start != 0) { return; }
            int end = incoming.IndexOf(ETX.ToString());
            string indataString;
            indataString = incoming.Substring(start + 3, end - (start + 3));
            // Commas are turned into points and the invariant culture is used, so the parse does
            // not depend on the user's locale.
            incoming_value = Convert.ToDouble(indataString.Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture);
            // Counted before the key is matched, so an Hb reply or an unknown key also adds to the
            // count.
            indata_count++;
            if (incoming.StartsWith(STX + "Hb"))
            {
                // Hb, l and t values are truncated to int by the cast, while r values keep their
                // fraction.
                _HB.Value = (int)incoming_value;
            }
            // r1 is the first field the selection handler reads, so it clears all eight
            // checkboxes. Each later rN checks its stage again unless it is -0.01. For example, r1
            // 2, r2 1.5 and r3 -0.01 leave stages 1 and 2 on, and the rendering handler turns off
            // stage 3 and the rest.
            if (incoming.StartsWith(STX + "r1"))
            {
                checkBox_stage_1.IsChecked = false;
                checkBox_stage_2.IsChecked = false;
                checkBox_stage_3.IsChecked = false;
                checkBox_stage_4.IsChecked = false;
                checkBox_stage_5.IsChecked = false;
                checkBox_stage_6.IsChecked = false;
                checkBox_stage_7.IsChecked = false;
                checkBox_stage_8.IsChecked = false;
                _r1.Value = incoming_value;
                // Exact double comparison is enough here: "-0.01" parsed with the invariant
                // culture yields the same double as the literal -0.01.
                if (incoming_value != -0.01)
                {
                    checkBox_stage_1.IsChecked = true;
                    _r1.IsEnabled = true;
                    _l1.IsEnabled = true;
                    _t1.IsEnabled = true;
                }
            }
            if (incoming.StartsWith(STX + "l1"))
            {
                _l1.Value = (int)incoming_value;
            }
            if (incoming.StartsWith(STX + "t1"))
            {
                _t1.Value = (int)incoming_value;
            }
            if (incoming.StartsWith(STX + "r2"))
            {
                _r2.Value = incoming_value;
                if (incoming_value != -0.01)
                {
                    checkBox_stage_2.IsChecked = true;
                    _r2.IsEnabled = true;
                    _l2.IsEnabled = true;
                    _t2.IsEnabled = true;
                }
            }
            if (incoming.StartsWith(STX + "l2"))
            {
                _l2.Value = (int)incoming_value;
            }
            if (incoming.StartsWith(STX + "t2"))
            {
                _t2.Value = (int)incoming_value;
            }
            if (incoming.StartsWith(STX + "r3"))
            {
                _r3.Value = incoming_value;
                if (incoming_value != -0.01)
                {
                    checkBox_stage_3.IsChecked = true;
                    _r3.IsEnabled = true;
                    _l3.IsEnabled = true;
                    _t3.IsEnabled = true;
                }
            }
            if (incoming.StartsWith(STX + "l3"))
            {
                _l3.Value = (int)incoming_value;
            }
            if (incoming.StartsWith(STX + "t3"))
            {
                _t3.Value = (int)incoming_value;
            }
            if (incoming.StartsWith(STX + "r4"))
            {
                _r4.Value = incoming_value;
                if (incoming_value != -0.01)
                {
                    checkBox_stage_4.IsChecked = true;
                    _r4.IsEnabled = true;
                    _l4.IsEnabled = true;
                    _t4.IsEnabled = true;
                }
            }
            if (incoming.StartsWith(STX + "l4"))
            {
                _l4.Value = (int)incoming_value;
            }
            if (incoming.StartsWith(STX + "t4"))
            {
                _t4.Value = (int)incoming_value;
            }
            if (incoming.StartsWith(STX + "r5"))
            {
                _r5.Value = incoming_value;
                if (incoming_value != -0.01)
                {
                    checkBox_stage_5.IsChecked = true;
                    _r5.IsEnabled = true;
                    _l5.IsEnabled = true;
                    _t5.IsEnabled = true;
                }
            }
            if (incoming.StartsWith(STX + "l5"))
            {
                _l5.Value = (int)incoming_value;
            }
            if (incoming.StartsWith(STX + "t5"))
            {
                _t5.Value = (int)incoming_value;
            }
            if (incoming.StartsWith(STX + "r6"))
            {
                _r6.Value = incoming_value;
                if (incoming_value != -0.01)
                {
                    checkBox_stage_6.IsChecked = true;
                    _r6.IsEnabled = true;
                    _l6.IsEnabled = true;
                    _t6.IsEnabled = true;
                }
            }
            if (incoming.StartsWith(STX + "l6"))
            {
                _l6.Value = (int)incoming_value;
            }
            if (incoming.StartsWith(STX + "t6"))
            {
                _t6.Value = (int)incoming_value;
            }
            if (incoming.StartsWith(STX + "r7"))
            {
                _r7.Value = incoming_value;
                if (incoming_value != -0.01)
                {
                    checkBox_stage_7.IsChecked = true;
                    _r7.IsEnabled = true;
                    _l7.IsEnabled = true;
                    _t7.IsEnabled = true;
                }
            }
            if (incoming.StartsWith(STX + "l7"))
            {
                _l7.Value = (int)incoming_value;
            }
            if (incoming.StartsWith(STX + "t7"))
            {
                _t7.Value = (int)incoming_value;
            }
            if (incoming.StartsWith(STX + "r8"))
            {
                _r8.Value = incoming_value;
                if (incoming_value != -0.01)
                {
                    checkBox_stage_8.IsChecked = true;
                    _r8.IsEnabled = true;
                    _l8.IsEnabled = true;
                    _t8.IsEnabled = true;
                }
            }
            if (incoming.StartsWith(STX + "l8"))
            {
                _l8.Value = (int)incoming_value;
            }
            if (incoming.StartsWith(STX + "t8"))
            {
                _t8.Value = (int)incoming_value;
            }
        }

        /// <summary>
        /// XORs the bytes from index 1 to the next-to-last and compares the result with the last
        /// byte. Skipping index 0 leaves out the STX, matching GetCheckByte, which XORs the payload
        /// after STX including ETX. For example, STX 'c' 'h' '0' ETX 0x38 gives 0x38 and passes.
        /// Length 0 returns false; length 1 compares 0 with the single byte.
        /// </summary>
        private static bool CalCheckSum(byte[] _PacketData, int PacketLength)
        {
            byte Parit = 0;
            bool CheckSum;
            CheckSum = false;
            if (PacketLength >= 1)
            {
                for (int I = 1; I < (PacketLength - 1); I++)
                {
                    Parit = (byte)(Parit ^ _PacketData[I]);
                }
                if (Parit == _PacketData[PacketLength - 1])
                {
                    CheckSum = true;
                }
            }
            return CheckSum;
        }

        /// <summary>
        /// Returns the XOR of the word's ASCII bytes. It converts them to a hex string and parses
        /// each pair back, which gives the same result as XORing the bytes directly. For example,
        /// "ch0" + ETX gives 0x63 ^ 0x68 = 0x0B, then ^ 0x30 = 0x3B, then ^ 0x03 = 0x38, the
        /// character '8'. An empty word returns '\0', and ASCII encoding turns characters outside
        /// ASCII into '?' (0x3F) before the XOR.
        /// </summary>
        private static char GetCheckByte(string word)
        {
            byte Parit = 0;
            string byteString = BitConverter.ToString(System.Text.Encoding.ASCII.GetBytes(word)).Replace("-", "");
            if (byteString.Length >= 1)
            {
                for (int I = 0; I < byteString.Length; I = I + 2)
                {
                    Parit = (byte)(Parit ^ Convert.ToByte(byteString.Substring(I, 2), 16));
                }
            }
            return Convert.ToChar(Parit);
        }

        /// <summary>
        /// Writes the current _HB value as an Hb write with its check byte and expects exactly one
        /// ACK, otherwise it shows an error. The profile handlers disable _HB while they talk to
        /// the port, and this handler raises the same start and end events around its exchange.
        /// </summary>
        private void _HB_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            SetProfileStart?.Invoke(this, EventArgs.Empty);
            send_ok = 0;
            port.Write(EOT + "0011" + STX + "Hb" + Convert.ToString(_HB.Value) + ETX + GetCheckByte("Hb" + Convert.ToString(_HB.Value) + ETX));
            GetAnswer();
            if (send_ok != 1)
            {
                MessageBox.Show("Write HB ERROR!", "Alert", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            send_ok = 0;
            SetProfileEnd?.Invoke(this, EventArgs.Empty);
        }
    }
}
