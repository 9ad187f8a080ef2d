using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Threading;
using System.IO;

namespace GeniusUpdate
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        // publics
        public DeviceUpdate FirmwareUpdate;

        // private
        private Thread WorkerThread;
        private string FirmwareFile;
        public DelegateUpdateStatus m_DelegateUpdateStatus;
        public DelegateShowInstructionWindow m_DelegateShowInstructionWindow;
        private int FirmwareVersionMajor, FirmwareVersionMinor, FirmwareVersionBuild;
        private bool IsStartedFromCmdline;

        /// <summary>
        /// 
        /// </summary>
        public MainWindow()
        {
            // Environment.GetCommandLineArgs includes the executable path as element 0, so a count
            // of 2 means exactly one user argument, which is taken as the serial number.
            if (2 == Environment.GetCommandLineArgs().Count())
            {
                IsStartedFromCmdline = true;
            }

            // InitializeComponent must run before FindFirmwareFile and InitControls, because they
            // write to the named controls it creates.
            InitializeComponent();

            Title = "Genius Firmware Update " + (Application.Current as App).GetVersion();
            FindFirmwareFile();
            InitControls();

            // The status delegate is created after InitControls, so it exists before the automatic
            // start below can launch the worker thread.
            m_DelegateUpdateStatus = new DelegateUpdateStatus(UpdateStatus);

            Logger.Instance.Log(SEVERITY.INFO, "Genius Firmware Update " + (Application.Current as App).GetVersion());
            Logger.Instance.Log(SEVERITY.INFO, "Program started.");

            // start automatically when started with commandline arg (SN), only when the start
            // button could be pressed: InitControls and TextSerialNumber_TextChanged enable it
            // for a found firmware file and a valid serial number
            if (IsStartedFromCmdline == true && ButtonStartUpdate.IsEnabled)
            {
                ButtonStartUpdate_Click(this, new RoutedEventArgs());
            }
        }

        /// <summary>
        /// 
        /// </summary>
        private void InitControls()
        {
            // FirmwareFile stays null when no matching file was found; the serial number box and
            // start button are then left as the XAML defines them, and the workflow is not
            // started.
            if (FirmwareFile == null)
            {
                TextUpdateResult.Content = "No Firmware file";
                TextFirmwareVersion.Text = "N/A";
            }
            else
            {
                TextFirmwareVersion.Text = string.Format("{0}.{1}.{2}", FirmwareVersionMajor, FirmwareVersionMinor, FirmwareVersionBuild);
                TextUpdateResult.Content = "Enter brake serial number";
                RectangleUpdateResult.Fill = new SolidColorBrush(Color.FromArgb(0xFF, 0x7A, 0xB2, 0xDE)); // blue

                TextSerialNumber.Clear();
                TextSerialNumber.IsEnabled = true;

                // Setting the text raises TextChanged, and that handler enables the start button
                // only for a valid serial number. With the default "21" the button stays disabled
                // until a full number is typed.
                InitSerialNumber();
                Logger.Instance.Log(SEVERITY.INFO, "**************** Workflow started. **************************");
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ButtonStartUpdate_Click(object sender, RoutedEventArgs e)
        {
            TextUpdateResult.Content = "Test running";
            Logger.Instance.Log(SEVERITY.INFO, "Update started. Device type: Genius Brake, S/N: {0}", TextSerialNumber.Text);
            TextSerialNumber.IsEnabled = false;
            ButtonStartUpdate.IsEnabled = false;
            ButtonExit.IsEnabled = false;

            // start new bw for test procedure and wait until is started
            FirmwareUpdate = new DeviceUpdate(this, TextSerialNumber.Text, FirmwareFile);
            // The update runs on its own thread so the window keeps responding. Status comes back
            // through m_DelegateUpdateStatus, which UpdateStatus needs because it touches
            // controls.
            WorkerThread = new Thread(new ThreadStart(FirmwareUpdate.Run));
            WorkerThread.Name = "GeniusUpdate WorkerThread";
            // The loop below spins without sleeping until IsAlive turns true, holding the UI
            // thread for that time.
            WorkerThread.Start();

            // wait until thread is started
            do
            {
            } while (WorkerThread.IsAlive == false);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ButtonExit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// looks for firmware file in working directory. If an older version exists in there, the newest one is taken
        /// </summary>
        private void FindFirmwareFile()
        {
            // create version nr strings
            string[] FirmwareFiles = Directory.GetFiles(".", "FOC-Brake-Unit_V_*-*-*_D.bin");
            // The search pattern matches names such as "FOC-Brake-Unit_V_1-2-34_D.bin". Splitting
            // on '_' puts "1-2-34" at index 2, giving major 1, minor 2, build 34.
            if (FirmwareFiles.Count() > 0)
            {
                Logger.Instance.Log(SEVERITY.INFO, "Available firmware files:");
                string[] FileNameParts, VersionNumberParts;
                int MajorFW, MinorFW, BuildFW;

                foreach (string Filename in FirmwareFiles)
                {
                    Logger.Instance.Log(SEVERITY.INFO, Filename);

                    FileNameParts = Filename.Split('_');
                    VersionNumberParts = FileNameParts[2].Split('-');
                    if (VersionNumberParts.Count() == 3)
                    {
                        // int.Parse throws on a non-numeric part, for example "V_a-2-3", and this
                        // throw escapes the constructor.
                        MajorFW = int.Parse(VersionNumberParts[0]);
                        MinorFW = int.Parse(VersionNumberParts[1]);
                        BuildFW = int.Parse(VersionNumberParts[2]);

                        // The first file is always taken, then any file with a higher major,
                        // minor or build version, compared in that order.
                        if (FirmwareFile == null || new Version(MajorFW, MinorFW, BuildFW) >
                            new Version(FirmwareVersionMajor, FirmwareVersionMinor, FirmwareVersionBuild))
                        {
                            FirmwareVersionMajor = MajorFW;
                            FirmwareVersionMinor = MinorFW;
                            FirmwareVersionBuild = BuildFW;
                            FirmwareFile = Filename;
                        }
                    }
                }
            }
            else
            {
                Logger.Instance.Log(SEVERITY.ERROR, "No firmware files found.");
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="TestResult"></param>
        /// <param name="StatusMsg"></param>
        private void UpdateStatus(TEST_RESULT TestResult, string StatusMsg)
        {
            TextUpdateResult.Content = StatusMsg;

            switch (TestResult)
            {
                case TEST_RESULT.TEST_OK:
                    RectangleUpdateResult.Fill = Brushes.Green;
                    Logger.Instance.Log(SEVERITY.INFO, "Update suceeded. Device type: Genius Brake, S/N: {0}", TextSerialNumber.Text);

                    // Clearing FirmwareUpdate lets Window_Closing allow the window to close and
                    // stops Window_Closed from calling Terminate again.
                    FirmwareUpdate = null;
                    ButtonExit.IsEnabled = true;
                    Logger.Instance.Log(SEVERITY.INFO, "Update instance deleted");

                    // end program when started with commandline args
                    if (IsStartedFromCmdline == true)
                    {
                        ButtonExit_Click(this, new RoutedEventArgs());
                    }
                    break;

                case TEST_RESULT.TEST_FAILED:
                    RectangleUpdateResult.Fill = Brushes.Red;
                    Logger.Instance.Log(SEVERITY.ERROR, "Update failed. Device type: Genius Brake, S/N: {0}, {1}", TextSerialNumber.Text, StatusMsg);

                    FirmwareUpdate = null;
                    ButtonExit.IsEnabled = true;
                    Logger.Instance.Log(SEVERITY.INFO, "Update instance deleted");

                    // end program when started with commandline args
                    if (IsStartedFromCmdline == true)
                    {
                        ButtonExit_Click(this, new RoutedEventArgs());
                    }
                    break;

                default:
                    RectangleUpdateResult.Fill = new SolidColorBrush(Color.FromArgb(0xFF, 0x7A, 0xB2, 0xDE)); // blue
                    break;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        private void InitSerialNumber()
        {
            // "21" pre-fills the fixed first two digits that IsSerialNumberValid requires.
            string SN = "21";

            // when started from commanline: use second argument as SN
            if (IsStartedFromCmdline == true)
            {
                SN = Environment.GetCommandLineArgs()[1];
            }

            TextSerialNumber.Text = SN;
            TextSerialNumber.Focus();
            // Placing the caret at the end lets the operator keep typing after the pre-filled
            // prefix.
            TextSerialNumber.CaretIndex = TextSerialNumber.Text.Length; // set cursor to end
        }

        /// <summary>
        /// 
        /// </summary>
        private bool IsSerialNumberValid(string SerialNumber)
        {
            // MaxLength="9" in the XAML already stops longer input from being typed, so this check
            // mainly rejects numbers that are too short.
            if (9 != SerialNumber.Length) // SN must have 9 digits
            {
                return false;
            }

            // eevry char must be a digit, else SN is invalid
            for (int i = 0; i < 9; i++)
            {
                // Char.IsDigit also accepts non-ASCII Unicode digits. int.Parse below can throw on
                // those.
                if (false == Char.IsDigit(SerialNumber[i]))
                {
                    return false;
                }
            }
            // check for rule "first two digits are always '21' (for now)"
            int i_yyyy = int.Parse(SerialNumber.Substring(0, 2));
            if (21 != i_yyyy)
            {
                return false;
            }
            // next check for year 2011..2021
            int i_ww = int.Parse(SerialNumber.Substring(2, 2));
            // Digits 3–4 must be 11..21, so "211512345" passes and "211012345" fails.
            if (i_ww < 11 || i_ww > 21)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TextSerialNumber_TextChanged(object sender, TextChangedEventArgs e)
        {
            // check if serial number is valid
            if (IsSerialNumberValid(TextSerialNumber.Text))
            {
                ButtonStartUpdate.IsEnabled = true;
            }
            else // disable button and focus on input
            {
                ButtonStartUpdate.IsEnabled = false;
                TextSerialNumber.Focus();
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Closed(object sender, EventArgs e)
        {
            // Terminate only sends a request; the worker thread is not joined here.
            if (FirmwareUpdate != null) // user clicked exit button while performing an update
            {
                FirmwareUpdate.Terminate();
                FirmwareUpdate = null;
                Logger.Instance.Log(SEVERITY.INFO, "Update termination requested");
            }
            if (WorkerThread != null) // user clicked exit button while performing an update
            {
                Logger.Instance.Log(SEVERITY.INFO, "Waiting for worker thread to terminate...");
                // The reference is only dropped, and the logged "terminated" message is written
                // without waiting for the thread.
                WorkerThread = null;
                Logger.Instance.Log(SEVERITY.INFO, "Worker thread terminated.");
            }

            Logger.Instance.Log(SEVERITY.INFO, "Program terminated.");
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // do not allow user to close window while update is running
            if (FirmwareUpdate != null)
            {
                // Cancelling while an update instance exists keeps the window open until
                // UpdateStatus reports a final result.
                e.Cancel = true;
            }
        }
    }
}
