/*
 * Runs a WPF window that talks to a temperature controller over a serial port, polls two readings
 * and a set point once a second, and plots them against a chosen temperature profile. Commands are
 * framed as EOT, the fixed text "0011", STX, text, ETX and an XOR check byte, while queries end in
 * ENQ instead. Replies arrive on the port's worker thread in Receiver, which joins split STX
 * frames, flags ACKs through write_ok and passes checked frames to ResponseData to update P1, P2,
 * SP, the run state and profileArray. The UI-thread code (timer, Start, Preheating, Stop, profile
 * selection) coordinates with it only through shared bool flags. CompositionTarget_Rendering
 * redraws labels, buttons and canvas width every frame from those fields, while CreatePoints and
 * CreateProfile fill the polylines.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Runtime.InteropServices;


namespace RalriRa
{
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public bool StopTimer = false;

        /// <summary>
        /// True once Connect has opened the port and false again after Disconnect; almost every
        /// poll, button state and Receiver pass depends on it.
        /// </summary>
        bool client_running = false;
        bool running = false;
        /// <summary>
        /// Set by Preheating while the controller runs the preheat profile. It is cleared by Stop,
        /// Disconnect or the preheat loop, and its clearing is what ends that loop.
        /// </summary>
        bool preheating = false;
        /// <summary>
        /// While true, Receiver returns without reading, so any bytes wait in the port until a
        /// later event, and the timer sends no polls. Receiver also sets it around its own read as
        /// a re-entry guard.
        /// </summary>
        bool reading_answer = false;
        /// <summary>
        /// Set around command sequences on the UI thread (profile switch and reads) so that
        /// dispatcherTimer_Tick sends no polls into the middle of them.
        /// </summary>
        bool writing_request = false;
        /// <summary>
        /// Set by Receiver when a reply starts with ACK (0x06). Senders clear it, write, wait, then
        /// test it to learn whether the command was taken.
        /// </summary>
        bool write_ok = false;
        /// <summary>
        /// Counts profile values stored by ResponseData. A full profile read is 24 values: rate,
        /// target and time for each of 8 steps.
        /// </summary>
        int indata_count = 0;
        /// <summary>
        /// True between a Profiles or Advanced window's SetProfileStart and SetProfileEnd events.
        /// While it is set, polling, Receiver and CreateProfile all stand aside, leaving the port
        /// to that window.
        /// </summary>
        bool profile_set = false;
        /// <summary>
        /// Set by Receiver on each checked STX reply and reset by the timer tick, so each tick
        /// shows whether any valid reply came since the last one.
        /// </summary>
        bool have_connection = false;
        public int no_answer = 5; // количество циклов ответов, больше которого будет выведен аларм что нет ответа
        int cycle_without_answer = 0;
        int plot_run = 0; // номер текущего цикла графика, старый цикл по нему завершается
        int preheat_run = 0; // номер текущего цикла преднагрева
        // Части ответа комбинатора, пока не пришли ETX и BCC
        System.Collections.Generic.List<byte> reply_buffer = new System.Collections.Generic.List<byte>();

        /// <summary>
        /// Shared with ProfilesWindow and AdvancedWindow, which receive this same instance.
        /// </summary>
        public SerialPort port = new SerialPort();

        // Таймер запуска для графика Y/p_time
        public double p_time = 0;
        /// <summary>
        /// Elapsed time since CreatePoints began the current plot; the running label shows it as
        /// minutes and seconds.
        /// </summary>
        TimeSpan run_time;


        /// <summary>
        /// Columns are the 8 profile steps. Row 0 is the rate, row 1 the target temperature and row
        /// 2 the hold time. These values are drawn until ResponseData overwrites them with a
        /// profile read from the controller.
        /// </summary>
        double[,] profileArray = new double[,] { { 1, 0.5, 0.25, 1, 1, -0.01, -0.01, -0.01 },
                                                 { 120, 150, 165, 225, 225, 235, 250, 250 },
                                                 { 60, 0, 15, 60, 0, 0, 0, 0 } };
        int current_profile = 0;

        int OffTemp = 0; // Off preheat zones temperature
        /// <summary>
        /// P1 and P2 hold the latest readings from the "PV" and "P2" polls. SP holds the set point.
        /// All three are written on the serial thread and read every frame on the UI thread.
        /// </summary>
        double P1 = 0;
        double P2 = 0;
        double SP = 0;

        /// <summary>
        /// Pixel width of the drawn profile, 2 px per second of total profile time. It is used to
        /// widen the canvas before a run starts.
        /// </summary>
        double profile_width = 0;

        char STX = (char)0x02; // Начало текста    
        char ETX = (char)0x03; // Конец текста    
        char EOT = (char)0x04;
        char ENQ = (char)0x05; // Запрос 
        char START_BCC = (char)0x12; // Check byte of the start frame "#30001"+ETX
        char STOP_BCC = (char)0x13; // Check byte of the stop frame "#30000"+ETX

        /// <summary>
        /// Drives the once-a-second poll in dispatcherTimer_Tick.
        /// </summary>
        DispatcherTimer dispatcherTimer = new DispatcherTimer();

        /// <summary>
        /// Parses the "#AARRGGBB" colour strings used for button and label brushes.
        /// </summary>
        BrushConverter bc = new BrushConverter();

        #region Убрать кнопку закрыть

        /// <summary>
        /// These Win32 imports back the hook below, which greys out the system menu's Close item.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("user32.dll")]
        private static extern bool EnableMenuItem(IntPtr hMenu, uint uIDEnableItem, uint uEnable);

        private const uint MF_BYCOMMAND = 0x00000000;
        private const uint MF_GRAYED = 0x00000001;
        private const uint MF_ENABLED = 0x00000000;

        private const uint SC_CLOSE = 0xF060;

        private const Int32 WM_SHOWWINDOW = 0x00000018;
        private const Int32 WM_CLOSE = 0x0010;

        /// <summary>
        /// The hook can only be added once the window has an HWND, which is why it is installed
        /// here rather than in the constructor.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
            if (source != null)
            {
                source.AddHook(hwndSourceHook);
            }
        }

        /// <summary>
        /// Every message reaches this hook, but only two of them are acted on, and IntPtr.Zero is
        /// returned for all of them.
        /// </summary>
        private IntPtr hwndSourceHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_SHOWWINDOW)
            {
                IntPtr hMenu = GetSystemMenu(hwnd, false);
                if (hMenu != IntPtr.Zero)
                {
                    // The Close item is greyed each time the window is shown, so the title-bar X
                    // and the menu's Close are disabled.
                    EnableMenuItem(hMenu, SC_CLOSE, MF_BYCOMMAND | MF_GRAYED);
                }
            }
            else if (msg == WM_CLOSE)
            {
                // Marking WM_CLOSE handled keeps the window open, leaving ExitItem_Click to end
                // the program.
                handled = true;
            }
            return IntPtr.Zero;
        }
        #endregion

        #region скрол графика

        /// <summary>
        /// Together with hOff, this records where a drag began, so each mouse move can be measured
        /// from the starting point rather than from the previous move.
        /// </summary>
        private Point scrollMousePoint = new Point();
        private double hOff = 1;

        /// <summary>
        /// Capturing the mouse keeps move events coming even when the pointer leaves the scroll
        /// viewer during a drag.
        /// </summary>
        private void _scroll_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            scrollMousePoint = e.GetPosition(_scroll);
            hOff = _scroll.HorizontalOffset;
            _scroll.CaptureMouse();
        }

        private void _scroll_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_scroll.IsMouseCaptured)
            {
                // The graph moves opposite to the drag. For example, starting at offset 300 and
                // dragging 50 px to the left gives 300 + 50 = 350.
                _scroll.ScrollToHorizontalOffset(hOff + (scrollMousePoint.X - e.GetPosition(_scroll).X));
            }
        }

        private void _scroll_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _scroll.ReleaseMouseCapture();
        }

        private void scrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // A wheel notch usually reports a Delta of ±120, so one notch pans the graph 120 px
            // horizontally, to the right for a positive delta.
            _scroll.ScrollToHorizontalOffset(_scroll.HorizontalOffset + e.Delta);
        }

        #endregion

        /// <summary>
        /// The order matters: profiles are listed first, then the 1-second poll timer and the
        /// per-frame redraw are started, and auto-connect waits for Loaded so the window exists
        /// before any error box appears.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            getProfiles();

            // COUNTDOWN FOR TIME GO!
            dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            dispatcherTimer.Interval = new TimeSpan(0, 0, 1);
            dispatcherTimer.Start();
            CompositionTarget.Rendering += CompositionTarget_Rendering;

            Loaded += MainWindow_Loaded;
        }

        /// <summary>
        /// The Auto_connect setting lets the port open without using the menu.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (RalriRa.Properties.Settings.Default.Auto_connect == true)
            {
                Connect();
            }
        }

        /// <summary>
        /// Runs once per rendered frame and recomputes the whole display from the shared fields, so
        /// state changes made on other threads appear on the next frame.
        /// </summary>
        private void CompositionTarget_Rendering(object sender, EventArgs e)
        {
            // Обновление временной метки
            label_now_time.Content = string.Format("{0:HH:mm:ss tt}", DateTime.Now);

            if (client_running == true)
            {
                // Кнопки в запущеном состоянии
                comboBox_profiles.IsEnabled = true;
                // START stays disabled until a profile is selected; getProfiles clears the
                // selection whenever it rebuilds the list.
                if (comboBox_profiles.SelectedIndex != -1)
                {
                    button_start.IsEnabled = true;
                }
                else
                {
                    button_start.IsEnabled = false;
                }
                label_COM.Content = "ON";
                button_start.Content = "START";
                label_COM.Foreground = Brushes.Black;

                // Температуры
                label_Temp1.Content = P1.ToString() + "°";
                label_Temp2.Content = P2.ToString() + "°";

                // W:H:T
                if (running == true)
                {
                    // While running, the menus and profile list are locked, the button turns into
                    // STOP, and the elapsed time and set point are shown.
                    label_p_time.Foreground = Brushes.Red;
                    _Profiles.IsEnabled = false;
                    _Advanced.IsEnabled = false;
                    comboBox_profiles.IsEnabled = false;
                    button_start.Background = (Brush)bc.ConvertFrom("#90f47171");
                    button_start.BorderBrush = (Brush)bc.ConvertFrom("#f47171");
                    button_start.Content = "STOP";
                    label_Temp_sp.Content = SP.ToString() + "°";
                    // No zero padding is applied; for example, 65 s shows as "1:5".
                    label_p_time.Content = run_time.Minutes.ToString() + ":" + run_time.Seconds.ToString();
                    // The view follows the newest point unless the pointer is over the graph, so
                    // the user can pan back without being pulled forward.
                    if (!_scroll.IsMouseOver)
                    {
                        _scroll.ScrollToRightEnd();
                    }
                }
                else if (preheating == true)
                {
                    // Redrawing the profile every frame lets its first point follow the live P1
                    // reading. CreateProfile itself does nothing while running or while a read or
                    // profile edit is in progress.
                    if (comboBox_profiles.SelectedIndex != -1) { CreateProfile(); }
                    label_p_time.Foreground = Brushes.Orange;
                    _Profiles.IsEnabled = false;
                    _Advanced.IsEnabled = false;
                    comboBox_profiles.IsEnabled = false;
                    button_start.Background = (Brush)bc.ConvertFrom("#90f4a371");
                    button_start.BorderBrush = (Brush)bc.ConvertFrom("#f4a371");
                    button_start.Content = "STOP";
                    // During preheat, the target shown is the preheat end temperature rather than
                    // the controller's set point.
                    label_Temp_sp.Content = OffTemp.ToString() + "°";
                    label_p_time.Content = "0:0";
                }
                else
                {
                    if (comboBox_profiles.SelectedIndex != -1) { CreateProfile(); }
                    label_Temp_sp.Content = "stop";
                    _Profiles.IsEnabled = true;
                    _Advanced.IsEnabled = true;
                    label_p_time.Foreground = Brushes.Black;
                    button_start.Background = (Brush)bc.ConvertFrom("#9000B7FF");
                    button_start.BorderBrush = (Brush)bc.ConvertFrom("#00B7FF");
                }

                /************** График Canvas_graph **************/

                // Расширение графика если P времени подошло к краю графика
                if (p_time > Canvas_graph.ActualHeight * (Grid_for_Canvas.ActualWidth / Grid_for_Canvas.ActualHeight) - 100)
                {
                    // Once the plot comes within 100 px of the visible width, the canvas grows to
                    // keep 100 px of space ahead of the newest point.
                    Canvas_graph.Width = 100 + p_time;
                }
                // Расширение графика если перед стартом, профиль длинее чем экран
                else if (!running && profile_width > Canvas_graph.ActualHeight * (Grid_for_Canvas.ActualWidth / Grid_for_Canvas.ActualHeight) - 100)
                {
                    Canvas_graph.Width = 100 + profile_width;
                }
                // Стандартный размер графика
                else
                {
                    // The visible width is the canvas height scaled by the grid's aspect ratio.
                    // For example, a 1200×600 grid with a canvas 600 high gives 1200 px, so the
                    // canvas grows once p_time passes 1100.
                    Canvas_graph.Width = Canvas_graph.ActualHeight * (Grid_for_Canvas.ActualWidth / Grid_for_Canvas.ActualHeight);
                }

                /************** END *********************/
            }
            else
            {
                // Кнопки выключенного состояния
                comboBox_profiles.IsEnabled = false;
                button_start.IsEnabled = false;
                _Profiles.IsEnabled = false;
                _Advanced.IsEnabled = false;
                label_COM.Foreground = (Brush)bc.ConvertFrom("#C9C9C9");
                label_COM.Content = "OFF";
                label_p_time.Foreground = (Brush)bc.ConvertFrom("#C9C9C9");
                label_p_time.Content = "0:0";

                // Температуры
                label_Temp1.Content = "N/C";
                label_Temp2.Content = "N/C";
                label_Temp_sp.Content = "N/C";
            }
        }

        #region Menu
        /// <summary>
        /// Each item's text begins with the controller's profile number. When preheat is on, the
        /// profile reserved for it is left out of the list, which shifts the indexes that
        /// ComboBox_profiles_SelectionChanged has to correct.
        /// </summary>
        private void getProfiles()
        {
            comboBox_profiles.Items.Clear();

            // Profile 0 is listed unless preheat is on and uses profile 0, that is, unless
            // preheatProfile is something other than 1.
            if (RalriRa.Properties.Settings.Default.PreheatOn == false || RalriRa.Properties.Settings.Default.preheatProfile == 1) { comboBox_profiles.Items.Add("0 — " + RalriRa.Properties.Settings.Default.prof0name); }
            comboBox_profiles.Items.Add("1 — " + RalriRa.Properties.Settings.Default.prof1name);
            comboBox_profiles.Items.Add("2 — " + RalriRa.Properties.Settings.Default.prof2name);
            comboBox_profiles.Items.Add("3 — " + RalriRa.Properties.Settings.Default.prof3name);
            comboBox_profiles.Items.Add("4 — " + RalriRa.Properties.Settings.Default.prof4name);
            comboBox_profiles.Items.Add("5 — " + RalriRa.Properties.Settings.Default.prof5name);
            comboBox_profiles.Items.Add("6 — " + RalriRa.Properties.Settings.Default.prof6name);
            comboBox_profiles.Items.Add("7 — " + RalriRa.Properties.Settings.Default.prof7name);
            comboBox_profiles.Items.Add("8 — " + RalriRa.Properties.Settings.Default.prof8name);
            // Profile 9 is listed only if preheat is off or preheat uses profile 0. With preheat
            // on and preheatProfile neither 0 nor 1, both 0 and 9 are left out.
            if (RalriRa.Properties.Settings.Default.PreheatOn == false || RalriRa.Properties.Settings.Default.preheatProfile == 0) { comboBox_profiles.Items.Add("9 — " + RalriRa.Properties.Settings.Default.prof9name); }
        }

        private void SettingsItem_Click(object sender, RoutedEventArgs e)
        {
            var sett = new SettingsWindow();
            sett.Owner = this;
            sett.Show();
        }

        private void ConnectItem_Click(object sender, RoutedEventArgs e)
        {
            Connect();
        }

        private void DisconnectItem_Click(object sender, RoutedEventArgs e)
        {
            Disconnect();
        }

        private void button_start_Click(object sender, RoutedEventArgs e)
        {
            // The preheat_temp setting from 0 to 8 maps to 80–160° in 10° steps. Any other value
            // leaves OffTemp as it was.
            switch (RalriRa.Properties.Settings.Default.preheat_temp)
            {
                case 0: OffTemp = 80; break;
                case 1: OffTemp = 90; break;
                case 2: OffTemp = 100; break;
                case 3: OffTemp = 110; break;
                case 4: OffTemp = 120; break;
                case 5: OffTemp = 130; break;
                case 6: OffTemp = 140; break;
                case 7: OffTemp = 150; break;
                case 8: OffTemp = 160; break;
            }
            // From idle, a press either preheats first or starts directly. From running or
            // preheating, a press stops.
            if (running == false && preheating == false)
            {
                // Preheat happens only when it is enabled and the first reading is still below the
                // end temperature. If P1 is already at or above it, the chosen profile starts at
                // once.
                if ((RalriRa.Properties.Settings.Default.PreheatOn == true) && (P1 < OffTemp))
                {
                    if (RalriRa.Properties.Settings.Default.Sound)
                    {
                        Console.Beep(4000, 100);
                        System.Media.SystemSounds.Beep.Play();
                        Console.Beep(4000, 100);
                        System.Media.SystemSounds.Beep.Play();
                    }
                    Preheating();
                }
                else
                {
                    if (RalriRa.Properties.Settings.Default.Sound)
                    {
                        Console.Beep(4000, 100);
                        System.Media.SystemSounds.Beep.Play();
                    }
                    Start();
                }
            }
            else
            {
                if (RalriRa.Properties.Settings.Default.Sound)
                {
                    Console.Beep(3000, 100);
                    System.Media.SystemSounds.Beep.Play();
                    Console.Beep(2000, 100);
                    System.Media.SystemSounds.Beep.Play();
                }
                Stop();
            }
        }

        /// <summary>
        /// A stop frame is sent before the port is closed, so the controller is not left running
        /// when the program exits.
        /// </summary>
        private void ExitItem_Click(object sender, RoutedEventArgs e)
        {
            if (port.IsOpen)
            {
                port.Write(EOT.ToString() + "0011" + STX.ToString() + "#30000" + ETX.ToString() + STOP_BCC.ToString());
                port.Close();
                port.Dispose();
            }
            RalriRa.Properties.Settings.Default.Save(); // save settings
            // Environment.Exit ends the process directly, without going through the window's close
            // path, which the hook blocks.
            Environment.Exit(1);
        }

        /// <summary>
        /// The dialog is modal and uses the same port. Its start and end events raise and clear
        /// profile_set, and the end event rebuilds the profile list with any new names.
        /// </summary>
        private void ProfilesItem_Click(object sender, RoutedEventArgs e)
        {
            var prof = new ProfilesWindow(port);
            prof.SetProfileStart += Profiles_SetProfileStart;
            prof.SetProfileEnd += Profiles_SetProfileEnd;
            prof.Owner = this;

            prof.ShowDialog();
        }

        private void AdvancedItem_Click(object sender, RoutedEventArgs e)
        {
            var adv = new AdvancedWindow(port);
            adv.SetProfileStart += Profiles_SetProfileStart;
            adv.SetProfileEnd += Profiles_SetProfileEnd;
            adv.Owner = this;

            adv.ShowDialog();
        }

        // O программе
        private void AboutItem_Click(object sender, RoutedEventArgs e)
        {
            var about = new AboutWindow();
            about.Owner = this;
            about.Show();
        }

        private void Profiles_SetProfileStart(object sender, EventArgs e)
        {
            profile_set = true;
        }

        private void Profiles_SetProfileEnd(object sender, EventArgs e)
        {
            profile_set = false;
            getProfiles();
        }
        #endregion

        /// <summary>
        /// Any change first clears the previous profile drawing and plot. A real selection then
        /// tells the controller to switch profile and reads that profile's 24 values into
        /// profileArray.
        /// </summary>
        private void ComboBox_profiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            p_time = 0;
            polyLine_profile.Points.Clear();
            polyGon_profile.Points.Clear();
            _scroll.ScrollToLeftEnd();
            profile_width = 0;

            // Set before the sleeps so that the timer's polls do not mix with the switch and read
            // commands.
            writing_request = true;
            int preheatCorrection = 0;
            // With preheat on profile 0, the list has no "0" entry, so list index 0 is profile 1.
            // For example, SelectedIndex 3 becomes profile 4. With preheat on profile 9, the
            // indexes already match.
            if (RalriRa.Properties.Settings.Default.PreheatOn == true && RalriRa.Properties.Settings.Default.preheatProfile == 0) { preheatCorrection = 1; }

            if (comboBox_profiles.SelectedIndex != -1)
            {
                // Переключение профиля
                Thread.Sleep(50);

                // Up to five attempts are made. Each sends the switch frame and waits 50 ms for
                // Receiver to report an ACK.
                for (int i = 0; i < 5; i++)
                {
                    write_ok = false;

                    current_profile = comboBox_profiles.SelectedIndex + preheatCorrection;
                    port.Write(EOT.ToString() + "0011" + STX.ToString() + "ch" + current_profile + ETX.ToString() + GetCheckByte("ch" + current_profile + ETX.ToString()));
                    
                    Thread.Sleep(50);
                    if (write_ok == true)
                    {
                        // Прочитать выбранный профиль
                        write_ok = false;
                        // Setting i to 5 ends the outer retry loop once this successful attempt
                        // finishes.
                        i = 5;

                        // Up to five rounds are made. Each round queries r, l and t for steps 1 to
                        // 8, and ResponseData stores each reply in profileArray and counts it in
                        // indata_count.
                        for (int repRead = 0; repRead < 5; repRead++)
                        {
                            indata_count = 0;
                            // The queries go out 50 ms apart on the UI thread. Replies are
                            // processed meanwhile on the serial thread.
                            port.Write(EOT.ToString() + "0011" + "r" + "1" + ENQ.ToString());
                            Thread.Sleep(50);
                            port.Write(EOT.ToString() + "0011" + "l" + "1" + ENQ.ToString());
                            Thread.Sleep(50);
                            port.Write(EOT.ToString() + "0011" + "t" + "1" + ENQ.ToString());
                            Thread.Sleep(50);
                            port.Write(EOT.ToString() + "0011" + "r" + "2" + ENQ.ToString());
                            Thread.Sleep(50);
                            port.Write(EOT.ToString() + "0011" + "l" + "2" + ENQ.ToString());
                            Thread.Sleep(50);
                            port.Write(EOT.ToString() + "0011" + "t" + "2" + ENQ.ToString());
                            Thread.Sleep(50);
                            port.Write(EOT.ToString() + "0011" + "r" + "3" + ENQ.ToString());
                            Thread.Sleep(50);
                            port.Write(EOT.ToString() + "0011" + "l" + "3" + ENQ.ToString());
                            Thread.Sleep(50);
                            port.Write(EOT.ToString() + "0011" + "t" + "3" + ENQ.ToString());
                            Thread.Sleep(50);
                            port.Write(EOT.ToString() + "0011" + "r" + "4" + ENQ.ToString());
                            Thread.Sleep(50);
                            port.Write(EOT.ToString() + "0011" + "l" + "4" + ENQ.ToString());
                            Thread.Sleep(50);
                            port.Write(EOT.ToString() + "0011" + "t" + "4" + ENQ.ToString());
                            Thread.Sleep(50);
                            port.Write(EOT.ToString() + "0011" + "r" + "5" + ENQ.ToString());
                            Thread.Sleep(50);
                            port.Write(EOT.ToString() + "0011" + "l" + "5" + ENQ.ToString());
                            Thread.Sleep(50);
                            port.Write(EOT.ToString() + "0011" + "t" + "5" + ENQ.ToString());
                            Thread.Sleep(50);
                            port.Write(EOT.ToString() + "0011" + "r" + "6" + ENQ.ToString());
                            Thread.Sleep(50);
                            port.Write(EOT.ToString() + "0011" + "l" + "6" + ENQ.ToString());
                            Thread.Sleep(50);
                            port.Write(EOT.ToString() + "0011" + "t" + "6" + ENQ.ToString());
                            Thread.Sleep(50);
                            port.Write(EOT.ToString() + "0011" + "r" + "7" + ENQ.ToString());
                            Thread.Sleep(50);
                            port.Write(EOT.ToString() + "0011" + "l" + "7" + ENQ.ToString());
                            Thread.Sleep(50);
                            port.Write(EOT.ToString() + "0011" + "t" + "7" + ENQ.ToString());
                            Thread.Sleep(50);
                            port.Write(EOT.ToString() + "0011" + "r" + "8" + ENQ.ToString());
                            Thread.Sleep(50);
                            port.Write(EOT.ToString() + "0011" + "l" + "8" + ENQ.ToString());
                            Thread.Sleep(50);
                            port.Write(EOT.ToString() + "0011" + "t" + "8" + ENQ.ToString());
                            Thread.Sleep(50);
                            // A complete round is 8 steps × 3 values = 24. The next frame's
                            // CreateProfile then draws the profile that was just read.
                            if (indata_count == 24)
                            {
                                writing_request = false;
                                return;
                            }
                        }
                        // After five incomplete rounds, the count that was reached is shown and
                        // the list is rebuilt, which clears the selection.
                        if (indata_count != 24)
                        {
                            MessageBox.Show("Read profile ERROR!" + indata_count, "Alert", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                            getProfiles();
                            return;
                        }
                        else
                        {
                            CreateProfile();
                        }
                    }
                    else if (i == 4)
                    {
                        // After the fifth unanswered switch, the list is rebuilt so no profile
                        // appears selected.
                        getProfiles();
                        MessageBox.Show("Error! Can't switch profile!", "Alert", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }
                }
            }
            writing_request = false;
        }

        #region Методы взаимодействия с комбинатором

        /// <summary>
        /// Opens the port as 19200 baud, 7 data bits, even parity, 1 stop bit, no handshake.
        /// Receiver is removed before it is added, so it stays subscribed once however often
        /// Connect is called.
        /// </summary>
        private void Connect()
        {
            // Repeated calls while connected do nothing, so the port settings are applied only
            // while it is closed.
            if (client_running == false)
            {
                port.PortName = RalriRa.Properties.Settings.Default.Com_Number;
                port.BaudRate = 19200;
                port.DataBits = 7;
                port.Parity = Parity.Even;
                port.StopBits = StopBits.One;
                port.Handshake = Handshake.None;
                // These timeouts are in milliseconds. A write or read that blocks longer than 50
                // ms throws a TimeoutException.
                port.WriteTimeout = 50;
                port.ReadTimeout = 50;

                port.DataReceived -= Receiver;
                port.DataReceived += Receiver;

                try
                {
                    port.Open();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(@"ERROR: " + ex.ToString() + @"MESSAGE  " + ex.Message);
                }

                // If Open threw, the port stays closed, so a second box saying it could not be
                // opened follows the exception text.
                if (port.IsOpen)
                {
                    client_running = true;
                    reading_answer = false;
                    // CreatePoints starts a fresh plot. With running false, it adds a single point
                    // and then ends.
                    CreatePoints();
                }
                else
                {
                    MessageBox.Show("Can't open port!", "Alert", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
            }
        }

        /// <summary>
        /// Each tick sends four queries 100 ms apart, then checks whether a valid reply came since
        /// the last tick. Each query is re-checked against the flags because Start, Stop or a
        /// profile switch may begin during the awaits.
        /// </summary>
        private async void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            // While a profile edit or command sequence owns the port, the whole tick is skipped,
            // including the lost-connection count.
            if (profile_set == false && writing_request == false)
            {
                // Опрос температур с регулировок и прочее
                if (client_running == true && reading_answer == false && writing_request == false)
                {
                    // Регулятор 1
                    port.Write(EOT.ToString() + "0011" + "PV" + ENQ.ToString());
                }
                // The awaits keep the UI responsive and give each reply time to arrive before the
                // next query.
                await Task.Delay(100);

                if (client_running == true && reading_answer == false && writing_request == false)
                {
                    // Регулятор 2
                    port.Write(EOT.ToString() + "0011" + "P2" + ENQ.ToString());
                }
                await Task.Delay(100);

                if (client_running == true && reading_answer == false && writing_request == false)
                {
                    // Запуск
                    port.Write(EOT.ToString() + "0011" + "#3" + ENQ.ToString());
                }
                await Task.Delay(100);

                if (client_running == true && reading_answer == false && writing_request == false)
                {
                    port.Write(EOT.ToString() + "0011" + "SP" + ENQ.ToString());
                }
                await Task.Delay(100);

                // Если комбинатор не отвечает
                if (client_running == true && !have_connection)
                {
                    // This counts consecutive ticks with no valid reply while connected. A reply,
                    // or being disconnected, resets it to 0.
                    cycle_without_answer++;
                }
                else
                {
                    have_connection = false;
                    cycle_without_answer = 0;
                }
                // With no_answer at 5, the sixth tick in a row without a reply disconnects. The
                // following tick then resets the count because client_running is false.
                if (cycle_without_answer > no_answer)
                {
                    Disconnect();
                    MessageBox.Show("LOST CONNECTION!", "Alert", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
            }
        }

        #region BCC

        // calculate BCC
        private static bool CalCheckSum(byte[] _PacketData, int PacketLength)
        {
            // The XOR runs over bytes 1 to PacketLength−2, skipping the leading STX and the check
            // byte itself, and the result is compared with the last byte. For example, for STX 'P'
            // 'V' '5' ETX BCC, BCC must equal 'P'^'V'^'5'^ETX.
            byte ChkSum = 0;
            bool bRet = false;

            if (PacketLength >= 1)
            {
                for (int i = 1; i < PacketLength - 1; i++)
                    ChkSum = (byte)(ChkSum ^ _PacketData[i]);

                if (ChkSum == _PacketData[PacketLength - 1])
                    bRet = true;
            }
            return bRet;
        }

        // Исправленный калькулятор BCC
        private static char GetCheckByte(string word)
        {
            // XORs every ASCII byte of word together, matching the range CalCheckSum checks on
            // replies. STX is left out and ETX included. For example, "ch0"+ETX gives
            // 0x63^0x68^0x30^0x03 = 0x38, the character '8'.
            byte ChkSum = 0;
            // The bytes are turned into a hex string and each two-digit pair parsed back, so the
            // XOR still covers one byte per character.
            string searchHex = BitConverter.ToString(Encoding.ASCII.GetBytes(word)).Replace("-", "");

            if (searchHex.Length >= 1)
            {
                for (int i = 0; i < searchHex.Length; i += 2)
                    ChkSum = (byte)(ChkSum ^ Convert.ToByte(searchHex.Substring(i, 2), 16));
            }
            return Convert.ToChar(ChkSum);
        }
        #endregion

        #region Аларм Старт и Кнопки

        /// <summary>
        /// Switches the controller to current_profile, then sends the start frame. The start frame
        /// ends with START_BCC, its check byte worked out in advance. After starting, it begins a
        /// new plot.
        /// </summary>
        private void Start()
        {
            // Without an open port, only an alert is shown and no state changes.
            if (port.IsOpen)
            {
                // Polling is paused while the switch frame and its ACK wait run on the UI thread.
                writing_request = true;

                Thread.Sleep(50);

                //Switch profile
                for (int i = 0; i < 10; i++)
                {
                    // Up to ten attempts are made, each with 100 ms for Receiver to set write_ok
                    // from an ACK.
                    write_ok = false;
                    port.Write(EOT.ToString() + "0011" + STX.ToString() + "ch" + current_profile + ETX.ToString() + GetCheckByte("ch" + current_profile + ETX.ToString()));
                    Thread.Sleep(100);
                    if (write_ok) { i = 10; }
                }
                // If no ACK arrived, the run is not started and the list is rebuilt, which clears
                // the selection.
                if (!write_ok)
                {
                    getProfiles();
                    MessageBox.Show("Error! Can't switch profile!", "Alert", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    writing_request = false;
                    return;
                }

                write_ok = false;

                // Polling resumes before the start frame, so the plot and the "#3" checks see
                // fresh readings.
                writing_request = false;

                running = true;
                // While it is set, Receiver skips incoming data and the timer sends nothing.
                reading_answer = true;

                // Запуск комбинатора
                for (int i = 0; i < 5; i++)
                {
                    // Up to five start frames are sent. The loop ends early if write_ok is already
                    // set.
                    write_ok = false;
                    port.Write(EOT.ToString() + "0011" + STX.ToString() + "#30001" + ETX.ToString() + START_BCC.ToString());
                    if (write_ok) { i = 5; }
                }
                reading_answer = false;

                // A new plot is started; it keeps adding points for as long as running stays true.
                CreatePoints();
            }
            else
            {
                MessageBox.Show("COM is Closed", "Alert", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }
        // Таймер роста
        private async void CreatePoints()
        {
            // Adds one point per second from the shared readings, for up to 3600 points. Calling
            // it again stops an older loop, because the older loop's this_run no longer matches
            // plot_run.
            polyLine_temp1.Points.Clear();
            polyLine_temp2.Points.Clear();
            polyLine_sp.Points.Clear();
            p_time = 0;
            DateTime starttime = DateTime.Now;
            // Connect, Start and Disconnect each start a new plot, and each call raises the
            // counter.
            int this_run = ++plot_run;

            for (int i = 0; i < 3600; i++)
            {
                // Начат новый график, старый цикл в него не рисует
                if (this_run != plot_run) { return; }
                // When running is false, the current point is still added and then the loop ends.
                if (running == false)
                {
                    i = 3600;
                }
                run_time = DateTime.Now - starttime;
                // Elapsed seconds are rounded to a whole number and doubled, giving 2 px per
                // second. For example, 12.4 s gives p_time 24 and a point at x = 84.
                p_time = Convert.ToInt32(run_time.TotalSeconds) * 2;
                // y is 2 px per degree above 40. For example, P1 = 100° gives y = 240, with x
                // offset by 60 to match CreateProfile.
                polyLine_temp1.Points.Add(new System.Windows.Point(p_time + 60, P1 * 2 + 40));
                polyLine_temp2.Points.Add(new System.Windows.Point(p_time + 60, P2 * 2 + 40));
                polyLine_sp.Points.Add(new System.Windows.Point(p_time + 60, SP * 2 + 40));
                await Task.Delay(1000);
            }
        }


        private async void Preheating()
        {
            // Switches to the preheat profile (0 or 9 per the preheatProfile setting) and starts
            // it. It then checks P1 once a second until it reaches OffTemp, and at that point
            // stops and starts the chosen profile.
            if (port.IsOpen)
            {
                preheating = true;
                writing_request = true;
                // Numbering each preheat lets an older wait loop see that a newer one has replaced
                // it.
                int this_preheat = ++preheat_run;

                Thread.Sleep(50);

                //Switch profile
                for (int i = 0; i < 5; i++)
                {
                    write_ok = false;

                    // Only settings 0 and 1 send a switch frame. Any other value sends nothing, so
                    // no ACK arrives and the fifth attempt fails.
                    if (RalriRa.Properties.Settings.Default.preheatProfile == 0)
                    {
                        port.Write(EOT.ToString() + "0011" + STX.ToString() + "ch" + 0 + ETX.ToString() + GetCheckByte("ch" + 0 + ETX.ToString()));
                    }
                    if (RalriRa.Properties.Settings.Default.preheatProfile == 1)
                    {
                        port.Write(EOT.ToString() + "0011" + STX.ToString() + "ch" + 9 + ETX.ToString() + GetCheckByte("ch" + 9 + ETX.ToString()));
                    }

                    Thread.Sleep(50);

                    // On ACK the retry loop ends. After five silent attempts, preheat is abandoned
                    // and the list is rebuilt.
                    if (write_ok)
                    {
                        write_ok = false;
                        i = 5;
                    }
                    else if (i == 4)
                    {
                        getProfiles();
                        MessageBox.Show("Error! Can't switch profile!", "Alert", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        writing_request = false;
                        preheating = false;
                        return;
                    }
                }

                writing_request = false;

                // Receiver is held off while the start frames are sent.
                reading_answer = true;

                Thread.Sleep(50);

                // Запуск комбинатора
                for (int i = 0; i < 5; i++)
                {
                    write_ok = false;
                    port.Write(EOT.ToString() + "0011" + STX.ToString() + "#30001" + ETX.ToString() + START_BCC.ToString());
                    if (write_ok) { i = 5; }
                    Thread.Sleep(50);
                }


                reading_answer = false;

                // The loop allows up to 3600 one-second waits, about an hour, for P1 to reach the
                // preheat end temperature.
                for (int i = 0; i < 3600; i++)
                {
                    // P1 is updated by the serial thread from the "PV" poll. The first check
                    // happens right after starting, before any wait.
                    if (P1 >= OffTemp)
                    {
                        Stop();
                        preheating = false;
                        if (RalriRa.Properties.Settings.Default.Sound)
                        {
                            Console.Beep(4000, 1000);
                            System.Media.SystemSounds.Beep.Play();
                        }
                        // Start switches to current_profile, which was set when a profile was
                        // selected, and begins the run and its plot.
                        Start();
                        return;
                    }
                    await Task.Delay(1000);
                    // Stop and Disconnect (also on a lost connection) clear preheating, and a newer
                    // preheat replaces this one; either ends the wait loop.
                    if (!preheating || this_preheat != preheat_run) { i = 3600; }
                }

            }
            else
            {
                MessageBox.Show("COM is Closed", "Alert", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }

        /// <summary>
        /// Draws the selected profile as a line and a filled polygon. Each step with a rate above 0
        /// ramps from the last temperature to its target at rate °/s, then holds for its time. A
        /// rate of 0 holds the last temperature for that step's time, added to the total time. A
        /// rate of -0.01 closes the polygon and ends the loop. For example, with a start of 20°,
        /// rate 1, target 120 and hold 60: the ramp ends at 100 s and the hold ends at 160 s, so
        /// x = 260 and x = 380.
        /// </summary>
        private void CreateProfile()
        {
            // Skipped while running, so the drawn profile stays fixed during a run. Also skipped
            // while a read or profile edit is in progress, so profileArray is not drawn while it
            // is half-written.
            if (!running && reading_answer == false && profile_set == false)
            {
                polyLine_profile.Points.Clear();
                polyGon_profile.Points.Clear();
                double thisPointTime = 0;
                double thisPointTemp = 0;
                // The drawing starts from the live first reading, or from 0° when P1 is 0, so the
                // first ramp length depends on the current temperature.
                if (P1 != 0) { thisPointTemp = P1; }

                double TotalTimeProfile = 0;

                polyLine_profile.Points.Add(new System.Windows.Point((2 * TotalTimeProfile) + 60, (40 + thisPointTemp * 2)));

                // The polygon starts and ends on the y = 40 baseline, so its fill runs down to the
                // time axis under the profile line.
                polyGon_profile.Points.Add(new System.Windows.Point((2 * TotalTimeProfile) + 60, 40));
                polyGon_profile.Points.Add(new System.Windows.Point((2 * TotalTimeProfile) + 60, (40 + thisPointTemp * 2)));

                for (int i = 0; i < 8; i++)
                {
                    if (profileArray[0, i] > 0)
                    {
                        // Math.Abs gives cooling steps a positive ramp time as well. For example,
                        // going from 120° to 150° at 0.5 takes 60 s.
                        thisPointTime = TotalTimeProfile + (Math.Abs(profileArray[1, i] - thisPointTemp) / profileArray[0, i]);

                        thisPointTemp = profileArray[1, i];
                        TotalTimeProfile = thisPointTime + profileArray[2, i];

                        polyLine_profile.Points.Add(new System.Windows.Point((2 * thisPointTime) + 60, (thisPointTemp * 2) + 40));
                        polyLine_profile.Points.Add(new System.Windows.Point((2 * TotalTimeProfile) + 60, (thisPointTemp * 2) + 40));

                        polyGon_profile.Points.Add(new System.Windows.Point((2 * thisPointTime) + 60, (thisPointTemp * 2) + 40));
                        polyGon_profile.Points.Add(new System.Windows.Point((2 * TotalTimeProfile) + 60, (thisPointTemp * 2) + 40));
                    }
                    else if (profileArray[0, i] == -0.01)
                    {
                        // The polygon is closed back down to the baseline at the profile's end
                        // time. Rates below 0 other than -0.01 match no branch, so those steps are
                        // skipped.
                        polyGon_profile.Points.Add(new System.Windows.Point((2 * TotalTimeProfile) + 60, 40));
                        break;
                    }
                    else if (profileArray[0, i] == 0)
                    {
                        // A zero-rate step adds only its time, and the line stays level at the
                        // last target.
                        TotalTimeProfile += profileArray[2, i];
                        polyLine_profile.Points.Add(new System.Windows.Point((2 * TotalTimeProfile) + 60, (thisPointTemp * 2) + 40));

                        polyGon_profile.Points.Add(new System.Windows.Point((2 * TotalTimeProfile) + 60, (thisPointTemp * 2) + 40));
                    }
                }
                // Records the profile's width for every profile, whether or not it ends with -0.01.
                profile_width = 2 * TotalTimeProfile;
            }
        }


        /// <summary>
        /// Sends up to five stop frames, ending early if write_ok is already set, then clears
        /// running and preheating. Clearing those ends the plot loop in CreatePoints and the wait
        /// loop in Preheating.
        /// </summary>
        private void Stop()
        {
            if (port.IsOpen)
            {
                // Receiver is held off while the stop frames are written.
                reading_answer = true;
                Task.Delay(200);
                for (int i = 0; i < 5; i++)
                {
                    write_ok = false;
                    port.Write(EOT.ToString() + "0011" + STX.ToString() + "#30000" + ETX.ToString() + STOP_BCC.ToString());
                    if (write_ok) { i = 5; }
                }
                reading_answer = false;

                // These flags are cleared only when the port was open. With a closed port, only
                // the alert is shown.
                running = false;
                preheating = false;
            }
            else
            {
                MessageBox.Show("COM is Closed", "Alert", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }

        #endregion

        #region Чтение
        /// <summary>
        /// This runs on the SerialPort worker thread, not the UI thread, and it shares the flag
        /// fields with the UI code without any locking. It reads what BytesToRead reports at that
        /// moment. A reply that begins with STX is kept in reply_buffer until its ETX and check
        /// byte are in, so a reply that comes in several pieces is judged whole.
        /// </summary>
        public void Receiver(object sender, SerialDataReceivedEventArgs e)
        {
            // Data is ignored when not connected, while another read is in progress, or while a
            // profile window uses the port. In those cases the bytes stay in the port for a later
            // event.
            if (client_running == true &&
                port.IsOpen == true &&
                reading_answer == false &&
                profile_set == false)
            {
                // Acts as the re-entry guard for this handler and also blocks the timer's polls
                // during the read.
                reading_answer = true;

                //байт для буфера соответствующего размера
                int bytes = ((SerialPort)sender).BytesToRead;
                // Only the bytes that have arrived so far are read. A reply split across events is
                // joined in reply_buffer.
                byte[] buffer = new byte[bytes];
                port.Read(buffer, 0, bytes);

                // reply_buffer is shared only with this handler and holds at most one unfinished
                // STX frame between calls.
                reply_buffer.AddRange(buffer);
                int etx = reply_buffer.IndexOf(0x03);
                // An STX frame is held back while there is no ETX yet, or while ETX is the last
                // byte and the check byte has not come. For example, STX "PV12" waits, and STX
                // "PV12.5" ETX BCC is passed on.
                if (reply_buffer.Count > 0 && reply_buffer[0] == 0x02 && (etx < 0 || reply_buffer.Count < etx + 2))
                {
                    reading_answer = false;
                    return;
                }
                // Everything buffered is taken as one reply, including data that does not start
                // with STX, such as an ACK.
                buffer = reply_buffer.ToArray();
                bytes = buffer.Length;
                reply_buffer.Clear();

                // The guard is released before parsing, so ResponseData can send stop frames and
                // the next event can read.
                reading_answer = false;

                string incoming = Encoding.ASCII.GetString(buffer);

                // ACK Бинарное сообщение
                if (incoming.StartsWith(((char)0x06).ToString()))
                {
                    // An ACK only sets write_ok. The waiting sender clears the flag and reads it
                    // after its sleep.
                    write_ok = true;
                }
                //IF BCC is валидный then receive
                if (CalCheckSum(buffer, bytes) && reading_answer == false && incoming.StartsWith(STX.ToString()))
                {
                    // Only replies that start with STX and pass CalCheckSum are parsed, and each
                    // one also counts as proof of connection for the timer.
                    ResponseData(incoming);
                    have_connection = true;
                }
            }
        }

        /// <summary>
        /// Parses one checked frame laid out as STX, a two-character code, a number and ETX. It
        /// updates the reading, set point, run state or profile value that the code selects.
        /// </summary>
        public void ResponseData(string incoming)
        {
            double incoming_value = 0;

            // Frames not starting with STX are ignored.
            int start = incoming.IndexOf(STX.ToString());

            if (start != 0)
            {
                return;
            }
            int end = incoming.IndexOf(ETX.ToString());
            // The value is the text between the two-character code and ETX. For example, STX "PV"
            // "123.4" ETX gives "123.4".
            string convertincomingdata = incoming.Substring(start + 3, end - (start + 3));
            // A decimal comma is accepted by turning it into a dot before parsing with the
            // invariant culture.
            incoming_value = Convert.ToDouble(convertincomingdata.Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture);

            if (incoming.StartsWith(STX.ToString() + "PV"))
            {
                P1 = incoming_value;
            }

            if (incoming.StartsWith(STX.ToString() + "P2"))
            {
                P2 = incoming_value;
            }

            if (incoming.StartsWith(STX.ToString() + "SP"))
            {
                // A set point reported as 250 is shown as 0.
                if (incoming_value == 250) { incoming_value = 0; }
                SP = incoming_value;
            }

            if (incoming.StartsWith(STX.ToString() + "#3"))
            {
                // A "#3" value of 0 during a run that has gone on for more than 5 in p_time, about
                // 3 s, is treated as the controller stopping. A stop frame is echoed and the user
                // is alerted.
                if (running == true && p_time > 5 && Convert.ToBoolean(incoming_value) == false)
                {
                    running = false;
                    reading_answer = true;
                    port.Write(EOT.ToString() + "0011" + STX.ToString() + "#30000" + ETX.ToString() + STOP_BCC.ToString());
                    reading_answer = false;
                    MessageBox.Show("Stop from controller!", "Alert", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
                else
                {
                    // If the controller reports running while the program is idle and not
                    // preheating, a stop frame is sent, so runs begin only from this window.
                    if (running == false && preheating == false && Convert.ToBoolean(incoming_value))
                    {
                        running = Convert.ToBoolean(incoming_value);

                        reading_answer = true;
                        port.Write(EOT.ToString() + "0011" + STX.ToString() + "#30000" + ETX.ToString() + STOP_BCC.ToString());
                        reading_answer = false;
                        running = false;
                    }
                }
            }
            // Чтение профиля
            if (incoming[1] == 'r')
            {
                // The digit after the letter names the step from 1 to 8, and subtracting one gives
                // its column. For example, STX "l3" "225" ETX sets profileArray[1, 2] to 225.
                int row = Convert.ToInt32(Convert.ToString(incoming[2])) - 1;
                profileArray[0, row] = incoming_value;
                indata_count += 1;
            }
            if (incoming[1] == 'l')
            {
                int row = Convert.ToInt32(Convert.ToString(incoming[2])) - 1;
                profileArray[1, row] = incoming_value;
                indata_count += 1;
            }
            if (incoming[1] == 't')
            {
                int row = Convert.ToInt32(Convert.ToString(incoming[2])) - 1;
                profileArray[2, row] = incoming_value;
                indata_count += 1;
            }
        }
        #endregion

        /// <summary>
        /// Flags are cleared first, so the next frame shows the disconnected state and the timer
        /// stops polling even if the port was already closed.
        /// </summary>
        private void Disconnect()
        {
            client_running = false;
            running = false;
            preheating = false;
            p_time = 0;

            if (port.IsOpen)
            { 
            // Up to five stop frames are sent, ending early if an ACK has already set write_ok, so
            // the controller is not left running.
            for (int i = 0; i < 5; i++)
                {
                    write_ok = false;
                    port.Write(EOT.ToString() + "0011" + STX.ToString() + "#30000" + ETX.ToString() + STOP_BCC.ToString());
                    if (write_ok)
                    {
                        i = 5;
                    }
                }
            port.Close();
            port.Dispose();
            // A fresh plot clears the lines and raises plot_run, which ends any earlier plot loop.
            // With running false, it adds one point and returns.
            CreatePoints(); 
            }
        }

        #endregion
    }
}
