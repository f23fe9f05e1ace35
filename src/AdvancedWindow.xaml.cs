/*
 * Reads a device's parameters over a serial port and shows them in this window's labels.
 * getParameters sends fourteen framed query commands one at a time, and after each one GetAnswer
 * waits briefly and drains whatever the port has buffered. Replies that pass the XOR checksum and
 * begin with byte 2 go to ResponseData. ResponseData parses the number between the two-character
 * code and byte 3, counts the reply in indata_count, and writes the value or its text form into
 * the label for that code. The read is bracketed by the SetProfileStart and SetProfileEnd events.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.IO.Ports;
using System.Threading;


namespace RalriRa
{
    /// <summary>
    /// Логика взаимодействия для AdvancedWindow.xaml
    /// </summary>
    public partial class AdvancedWindow : Window
    {
        /// <summary>
        /// Number of replies that parsed during the current getParameters run; reset to zero at the
        /// start and compared with 14, one for each query sent.
        /// </summary>
        public int indata_count;
        /// <summary>
        /// Each query is framed as EOT, then the command text, then ENQ, built by string
        /// concatenation in getParameters.
        /// </summary>
        private char EOT = (char)04;
        private char ENQ = (char)05;
        /// <summary>
        /// Incremented for each reply whose first byte is 6, whether or not its checksum passes.
        /// </summary>
        private int send_ok = 0;

        /// <summary>
        /// Raised at the start and end of getParameters so subscribers can react around the
        /// blocking read sequence.
        /// </summary>
        public event EventHandler SetProfileStart;
        public event EventHandler SetProfileEnd;
        public SerialPort port = new SerialPort();

        /// <summary>
        /// The port passed in replaces the one made by the field initializer, so this window writes
        /// to the caller's port, which must already be open for Write to succeed.
        /// </summary>
        public AdvancedWindow(SerialPort port)
        {
            InitializeComponent();
            this.port = port;
        }

        /// <summary>
        /// Each Write is followed by GetAnswer before the next command, so replies are read in the
        /// order the queries went out. If a reply arrives after its 40 ms wait, it is read together
        /// with the next reply in one buffer, and that combined buffer usually fails the checksum.
        /// </summary>
        public void getParameters()
        {
            SetProfileStart?.Invoke(this, EventArgs.Empty);

            indata_count = 0;

            port.Write(EOT.ToString() + "0011#3" + ENQ.ToString());
            GetAnswer();
            port.Write(EOT.ToString() + "0011#4" + ENQ.ToString());
            GetAnswer();
            port.Write(EOT.ToString() + "0011XP" + ENQ.ToString());
            GetAnswer();
            port.Write(EOT.ToString() + "0011TI" + ENQ.ToString());
            GetAnswer();
            port.Write(EOT.ToString() + "0011TD" + ENQ.ToString());
            GetAnswer();
            port.Write(EOT.ToString() + "0011CH" + ENQ.ToString());
            GetAnswer();
            port.Write(EOT.ToString() + "0011HS" + ENQ.ToString());
            GetAnswer();
            port.Write(EOT.ToString() + "0011LS" + ENQ.ToString());
            GetAnswer();
            port.Write(EOT.ToString() + "0011HO" + ENQ.ToString());
            GetAnswer();
            port.Write(EOT.ToString() + "0011BP" + ENQ.ToString());
            GetAnswer();
            port.Write(EOT.ToString() + "0011OF" + ENQ.ToString());
            GetAnswer();
            port.Write(EOT.ToString() + "0011#6" + ENQ.ToString());
            GetAnswer();
            port.Write(EOT.ToString() + "0011AD" + ENQ.ToString());
            GetAnswer();
            port.Write(EOT.ToString() + "0011#8" + ENQ.ToString());
            GetAnswer();

            // Extra pause before SetProfileEnd fires.
            Thread.Sleep(100);

            SetProfileEnd?.Invoke(this, EventArgs.Empty);

            // The end event fires before this check, so listeners are notified even when some
            // replies were lost; the message appends the count actually received.
            if (indata_count != 14)
            {
                MessageBox.Show("Read profile ERROR!" + indata_count.ToString(), "Alert", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }

        /// <summary>
        /// Reads exactly the bytes buffered after a fixed 40 ms delay and does not wait for a
        /// terminator, so a slow or partial reply is handled only as far as it has arrived.
        /// </summary>
        private void GetAnswer()
        {
            Thread.Sleep(40);

            string indata = "";

            int count = port.BytesToRead;
            byte[] data = new byte[count];

            port.Read(data, 0, count);

            // A reply beginning with byte 6 is counted in send_ok and still goes through the
            // checksum test below.
            if (Encoding.ASCII.GetString(data).StartsWith(((char)06).ToString()))
            {
                send_ok++;
            }

            // Only checksum-valid data is decoded, and only a reply starting with byte 2 is
            // treated as carrying a value.
            if (CalCheckSum(data, count))
            {
                indata = Encoding.ASCII.GetString(data);

                if (indata.StartsWith(((char)02).ToString()))
                {
                    ResponseData(indata);
                }
            }
        }

        /// <summary>
        /// XORs every byte except the first and last, then compares the result with the last byte.
        /// Example: bytes {2, 0x41, 0x42, 3, 0x00} give 0x41^0x42^3 = 0x00, which matches the final
        /// byte, so the check passes. Length 0 returns false. With length 1 the sum stays 0 and is
        /// compared with the only byte.
        /// </summary>
        static bool CalCheckSum(byte[] _PacketData, int PacketLength)
        {
            byte iSum = 0;
            bool bRetVal = false;

            if (PacketLength >= 1)
            {
                for (int i = 1; i < (PacketLength - 1); i++)
                {
                    iSum ^= _PacketData[i];
                }

                if (iSum == _PacketData[PacketLength - 1])
                {
                    bRetVal = true;
                }
            }

            return (bRetVal);
        }

        /// <summary>
        /// Ignores any string that does not start with byte 2. Each code check below is
        /// independent, and an enumerated value outside its listed cases leaves the matching label
        /// unchanged.
        /// </summary>
        public void ResponseData(string incoming)
        {
            double incoming_value = 0;

            int incoming_start = incoming.IndexOf(((char)02).ToString());

            if (incoming_start != 0)
            {
                return;
            }

            int incoming_end = incoming.IndexOf(((char)03).ToString());
            // The value starts three characters in, after byte 2 and the two-character code, and
            // ends before byte 3; commas become dots so the invariant culture accepts them.
            // Example: byte 2, "XP12,5", byte 3 parses to 12.5. A missing byte 3 makes IndexOf
            // return -1, so Substring gets a negative length and throws.
            incoming_value = Convert.ToDouble(incoming.Substring(incoming_start + 3, incoming_end - (incoming_start + 3)).Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture);

            // Incremented before the code is matched, so a reply with an unlisted code still
            // counts toward the 14.
            indata_count++;

            if (incoming.StartsWith(((char)02) + "#3"))
            {
                if (incoming_value == 0)
                {
                    label_RN.Content = "idLE";
                }

                if (incoming_value == 1)
                {
                    label_RN.Content = "run";
                }

                if (incoming_value == 2)
                {
                    label_RN.Content = "HoLd";
                }
            }

            if (incoming.StartsWith(((char)02) + "#4"))
            {
                if (incoming_value == 0)
                {
                    label_ST.Content = "OFF";
                }

                if (incoming_value == 1)
                {
                    label_ST.Content = "on";
                }
            }

            if (incoming.StartsWith(((char)02) + "XP"))
            {
                label_XP.Content = incoming_value;
            }

            if (incoming.StartsWith(((char)02) + "TI"))
            {
                label_TI.Content = incoming_value;
            }

            if (incoming.StartsWith(((char)02) + "TD"))
            {
                label_TD.Content = incoming_value;
            }

            if (incoming.StartsWith(((char)02) + "CH"))
            {
                label_CH.Content = incoming_value;
            }

            if (incoming.StartsWith(((char)02) + "HS"))
            {
                label_HS.Content = incoming_value;
            }

            if (incoming.StartsWith(((char)02) + "LS"))
            {
                label_LS.Content = incoming_value;
            }

            if (incoming.StartsWith(((char)02) + "HO"))
            {
                label_HO.Content = incoming_value;
            }

            if (incoming.StartsWith(((char)02) + "BP"))
            {
                label_BP.Content = incoming_value;
            }

            if (incoming.StartsWith(((char)02) + "OF"))
            {
                label_OF.Content = incoming_value;
            }

            if (incoming.StartsWith(((char)02) + "#6"))
            {
                if (incoming_value == 0)
                {
                    label_CF.Content = "C";
                }

                if (incoming_value == 1)
                {
                    label_CF.Content = "F";
                }
            }

            if (incoming.StartsWith(((char)02) + "AD"))
            {
                label_AD.Content = incoming_value;
            }

            // Values 0 to 6 map to the rates 300 through 19200, each step doubling except 19200.
            if (incoming.StartsWith(((char)02) + "#8"))
            {
                if (incoming_value == 0)
                {
                    label_BR.Content = "300";
                }

                if (incoming_value == 1)
                {
                    label_BR.Content = "600";
                }

                if (incoming_value == 2)
                {
                    label_BR.Content = "1200";
                }

                if (incoming_value == 3)
                {
                    label_BR.Content = "2400";
                }

                if (incoming_value == 4)
                {
                    label_BR.Content = "4800";
                }

                if (incoming_value == 5)
                {
                    label_BR.Content = "9600";
                }

                if (incoming_value == 6)
                {
                    label_BR.Content = "19200";
                }
            }
        }

        private void button_ReadParameters_Click(object sender, RoutedEventArgs e)
        {
            getParameters();
        }
    }
}
