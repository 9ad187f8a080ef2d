/*
 * Drives one brake through the static ANT wrapper class. The constructor loads the DLL, registers
 * AntEventCallback and opens a channel numbered from the serial number; most public methods then
 * forward to private Ant* methods that call the wrapper. Upload and channel state arrive through
 * the callback, which stores them in UploadStatus and bIsConnected for the polling methods to
 * read. Calibration state is pulled on demand instead: IsMotorTestRunning and IsMotorTestComplete
 * query the device, and IsMotorTestError reads whatever they last stored. Close disconnects and
 * then closes the DLL.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Runtime.InteropServices;
using System.IO;
using System.Threading;

namespace GeniusUpdate
{
    // DLL wrapper for ANT devices
    public class AntDevice
    {
        // attributes
        private bool bIsInitialized;
        /// <summary>
        /// Written only by AntEventCallback. It becomes true on a CH_OPENED event, a listed other
        /// channel state sets it false, and it stays false until the first channel event.
        /// </summary>
        private bool bIsConnected;
        /// <summary>
        /// Last state stored by AntGetCalibrationState. It starts as CAL_RET_STOPPED (value 0), so
        /// IsMotorTestError returns true before any poll.
        /// </summary>
        private cal_states CalibrationState;
        /// <summary>
        /// Filled by ref by the wrapper; only its state byte is used.
        /// </summary>
        private calibration_state AntCalibrationState; // values for Antx DLL
        /// <summary>
        /// Set from EV_UPD_SC events in the callback and read by IsUploading, IsUploadComplete and
        /// IsUploadError.
        /// </summary>
        private upd_status UploadStatus;

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="SerialNumber">Serial number of the brake to connect</param>
        public AntDevice(string SerialNumber)
        {
            // Any exception while loading or connecting lands in the catch below and leaves
            // bIsInitialized false. This includes a serial number too short or not numeric for the
            // parse in AntConnect.
            try
            {
                if (AntInitBrarelioDll() == false)
                {
                    MessageBox.Show("Unable to load GallanixBrarelioAnt.dll #2.", "Error");
                    Logger.Instance.Log(SEVERITY.ERROR, "Unable to load GallanixBrarelioAnt.dll.");
                }
                else
                {
                    // connect ANT communication
                    if (true == AntConnect(SerialNumber))
                    {
                        // Reached only when the DLL loaded and Connect returned true. The open
                        // channel itself is reported later through IsConnected.
                        bIsInitialized = true;
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("Unable to load GallanixBrarelioAnt.dll.", "Error");
                Logger.Instance.Log(SEVERITY.ERROR, "Unable to load GallanixBrarelioAnt.dll. ({0})", e.Message);
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns>true on sucess else false</returns>
        private bool AntInitBrarelioDll()
        {
            // check if brarelio dll was found in application folder and load if it exists
            if (BrarelioANTwrapper.Init() == false)
            {
                return false;
            }

            // The event handler is registered only after both Init and InitWrapper succeed; either
            // failure returns before it.
            if (BrarelioANTwrapper.InitWrapper() == false)
            {
                return false;
            }

            // Registered before AntConnect runs, so the handler is in place before any device is
            // added or connected.
            BrarelioANTwrapper.BushidoEventDelegate += new ANT_EVENT_FUNC(AntEventCallback);

            // get version of ANT communication DLL
            version_data version = new version_data();

            // A failed version query only skips the log line and does not fail initialisation.
            if (true == BrarelioANTwrapper.GetFirmwareVersion(DEVICE_TYPES.DLL_VERSION, ref version))
            {
                Logger.Instance.Log(SEVERITY.INFO, string.Format("GallanixBrarelioAnt.dll Version: {0}.{1}.{2}", version.major, version.minor, version.build));
            }
            return true;
        }

        /// <summary>
        /// 
        /// </summary>
        private void AntCloseBrarelioDll()
        {
            BrarelioANTwrapper.Close();
            Logger.Instance.Log(SEVERITY.INFO, "Closed GallanixBrarelioAnt.dll");
        }

        /// <summary>
        /// Init ANT communication
        /// </summary>
        private bool AntConnect(string SerialNumber)
        {
            // connect to ANT device, errors are ignored
            BrarelioANTwrapper.AddDevice(DEVICE_TYPES.GENIUS);

            // serial number is in the xxxxZZZZZ format. ZZZZZ is a uint as string and can be used as ANT-ID
            uint DeviceNumber = UInt32.Parse(SerialNumber.Substring(4));
            // Substring(4) takes everything from the fifth character, and the mask keeps its low
            // 16 bits for the ushort device number. For example, 211512345 gives 12345 unchanged,
            // while 211599999 gives 99999 & 0xFFFF = 34463.
            DeviceNumber &= 0xffff;
            Logger.Instance.Log(SEVERITY.INFO, "Connecting to DeviceNumber {0} ...", DeviceNumber);

            // bIsInitialized follows this result, while bIsConnected waits for a CH_OPENED event
            // in the callback.
            if (BrarelioANTwrapper.Connect(DEVICE_TYPES.GENIUS, (ushort)DeviceNumber) == true)
            {
                return true;
            }

            Logger.Instance.Log(SEVERITY.ERROR, "Failed to connect to device.");
            return false;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        private bool AntDisconnect()
        {
            // Used by Close. A failure is only logged, and Close still goes on to close the DLL.
            if (BrarelioANTwrapper.Disconnect(DEVICE_TYPES.GENIUS) == true)
            {
                return true;
            }

            Logger.Instance.Log(SEVERITY.ERROR, "Failed to disconnect from device.");
            return false;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        private int AntGetUploadProgress()
        {
            // Logged on every call, so each poll from GetUploadProgress adds a log line.
            int Percentage = BrarelioANTwrapper.GetUpdateProgress(DEVICE_TYPES.GENIUS);
            Logger.Instance.Log(SEVERITY.INFO, "Upload progress: {0}%", Percentage);
            return Percentage;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        private bool AntUnassign()
        {
            // An exception from the wrapper is swallowed and handled like a false result, with the
            // same warning.
            try
            {
                if (BrarelioANTwrapper.RemoveDevice(DEVICE_TYPES.GENIUS) == true)
                {
                    return true;
                }
            }
            catch { }

            Logger.Instance.Log(SEVERITY.WARNING, "Failed to unassign ANT channel.");
            return false;
        }

        /// <summary>
        /// Firmware version is not always collected at first try, thus repeat this until we receive a valid version
        /// </summary>
        /// <returns></returns>
        private string AntGetFirmwareVersion()
        {
            // Returned unchanged if all 30 reads give 0.0.0.
            string FWVersion = "0.0.0";
            version_data Version = new version_data();

            // Up to 30 reads, 100 ms apart, block for about 3 s when no version arrives. A version
            // counts once any part is non-zero, so 0.0.1 is accepted.
            for (int i = 0; i < 30; i++)
            {
                BrarelioANTwrapper.GetFirmwareVersion(DEVICE_TYPES.GENIUS, ref Version);

                if (0 != Version.major || 0 != Version.minor || 0 != Version.build)
                {
                    FWVersion = string.Format("{0}.{1}.{2}", Version.major, Version.minor, Version.build);
                    Logger.Instance.Log(SEVERITY.INFO, "Sucessfully retrieved firmware version " + FWVersion);
                    break;
                }

                Thread.Sleep(100);
            }

            return FWVersion;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        private string AntGetSerialNumber()
        {
            // Capacity 100 for the native call to write into. On failure the eight-x placeholder
            // is returned instead.
            StringBuilder SN = new StringBuilder(100);
            string SerialNumber = "xxxxxxxx";

            if (BrarelioANTwrapper.GetSerialNumber(DEVICE_TYPES.GENIUS, SN) == true)
            {
                SerialNumber = SN.ToString();
            }

            return SerialNumber;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        private int AntGetPower()
        {
            return BrarelioANTwrapper.GetPower(); // [W]
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        private int AntGetPowerBack()
        {
            return BrarelioANTwrapper.GetPowerBack(); // [W]
        }

        private int AntGetDistance()
        {
            return (int) BrarelioANTwrapper.GetDistance(); // [m]
        }

        private bool AntResetDistance()
        {
            return BrarelioANTwrapper.ResetDistance();
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="Slope"></param>
        /// <returns></returns>
        private bool AntSetSlope(int Slope)
        {
            // The argument is in tenths of a percent, e.g. 25 means 2.5 %. SetSlope supplies it
            // already scaled by ten and rounded.
            return BrarelioANTwrapper.SetSlope((short)Slope); // [0.1%]
        }

        /// <summary>
        /// 
        /// </summary>
        private void AntGetCalibrationState()
        {
            // Sends a CAL_INFO request before reading the state; the result of the request is not
            // checked.
            BrarelioANTwrapper.StartStopCalibration((int)calibration_actions.CAL_INFO);
            if (BrarelioANTwrapper.GetCalibrationState(ref AntCalibrationState) == true)
            {
                // Logs and stores only on a change, so repeated polls in one state add no log
                // lines. A failed read keeps the previous CalibrationState. Because the field
                // starts at CAL_RET_STOPPED, a first reading of STOPPED is not logged.
                if((cal_states)AntCalibrationState.state != CalibrationState)
                {
                    Logger.Instance.Log(SEVERITY.INFO, BrarelioANTwrapper.GetCalStateText((cal_states)AntCalibrationState.state));
                    CalibrationState = (cal_states)AntCalibrationState.state;
                }
            }
        }

        /// <summary>
        /// 
        /// </summary>
        private void AntStartMotorTest()
        {
            int i;

            // not relevant for engering, only for producing
            string FinishTest = "fintest";
            // 20 sends, 500 ms apart, block the caller for about 10 s before the motor test
            // command.
            for (i = 0; i < 20; i++) // repeat 20x to ensure that data reaches the brake
            {
                BrarelioANTwrapper.SendDebugString(DEVICE_TYPES.GENIUS, FinishTest);
                Thread.Sleep(500); // wait 500ms
            }

            // start motor test procedure
            string MotorTest = "calsrt";
            // Another 20 sends, 200 ms apart, add about 4 s, so StartMotorTest returns after
            // roughly 14 s in all.
            for (i = 0; i < 20; i++) // repeat 20x to ensure that data reaches the brake
            {
                BrarelioANTwrapper.SendDebugString(DEVICE_TYPES.GENIUS, MotorTest);
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// 
        /// </summary>
        private void AntStartRotorAlignment()
        {
            // clear old data
            AntResetAlignmentData();
            // Keeps one second between clearing the alignment data and the restart command;
            // without it the two strings go out back to back.
            Thread.Sleep(1000);

            // restart device
            string RestartDevice = "reset";
            // Sent once, unlike the repeated strings of the motor test.
            BrarelioANTwrapper.SendDebugString(DEVICE_TYPES.GENIUS, RestartDevice);
        }

        /// <summary>
        /// 
        /// </summary>
        private void AntResetAlignmentData()
        {
            // clear old data
            string CommandString = "alm";
            // Shared by AntStartRotorAlignment and the public ResetAlignmentData.
            BrarelioANTwrapper.SendDebugString(DEVICE_TYPES.GENIUS, CommandString);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="FirmwareFile"></param>
        private bool AntUploadFirmware(string FirmwareFile)
        {
            // check if file exists
            if (false == File.Exists(FirmwareFile))
            {
                // Returns false without calling the wrapper.
                Logger.Instance.Log(SEVERITY.ERROR, "Firmware file " + FirmwareFile + " not found");
                return false;
            }

            // read file into byte array
            try
            {
                // Reads the whole file into memory in one read of f.Length bytes, cast to int.
                FileStream f = File.OpenRead(FirmwareFile);
                byte[] b = new byte[f.Length];
                f.Read(b, 0, (int)f.Length);
                f.Close();

                // copy byte array to unmanaged memory & start upload
                IntPtr Firmware = Marshal.AllocHGlobal(b.Length);
                // The wrapper takes an IntPtr and a byte count, so the managed bytes are copied
                // into unmanaged memory first.
                Marshal.Copy(b, 0, Firmware, b.Length);
                bool Result = BrarelioANTwrapper.UploadFirmware((int)DEVICE_TYPES.GENIUS, Firmware, (uint)b.Length);
                // The unmanaged buffer is freed as soon as the upload call returns.
                Marshal.FreeHGlobal(Firmware);

                // True only means the upload started. Its progress comes from GetUploadProgress,
                // and its outcome comes through EV_UPD_SC events.
                if (Result == true)
                {
                    Logger.Instance.Log(SEVERITY.INFO, "Firmware upload running");
                    return true;
                }
            }
            catch { }

            Logger.Instance.Log(SEVERITY.ERROR, "Failed to start firmware upload");
            return false;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="Type"></param>
        /// <param name="Event"></param>
        private void AntEventCallback(byte Type, short Event)
        {
            // Type selects the event family and Event carries its value. Only EV_UPD_SC and
            // EV_CH_SC change state; every other type is logged with its raw numbers.
            bush_events EventType = (bush_events)Type;

            switch (EventType)
            {
                // husb software update
                case bush_events.EV_UPD_SC:
                    // Stored before the switch, so an unlisted status value is still kept for the
                    // IsUpload* checks, just not logged.
                    UploadStatus = (upd_status)Event;
                    switch (UploadStatus)
                    {
                        case upd_status.UPD_IDLE:
                            Logger.Instance.Log(SEVERITY.INFO, "UPD_IDLE");
                            break;

                        case upd_status.UPD_WAIT_BOOT:
                            Logger.Instance.Log(SEVERITY.INFO, "UPD_WAIT_BOOT");
                            break;

                        case upd_status.UPD_WAIT_START:
                            Logger.Instance.Log(SEVERITY.INFO, "UPD_WAIT_START");
                            break;

                        case upd_status.UPD_WAIT_BLOCK:
                            Logger.Instance.Log(SEVERITY.INFO, "UPD_WAIT_BLOCK");
                            break;

                        case upd_status.UPD_WAIT_END:
                            Logger.Instance.Log(SEVERITY.INFO, "UPD_WAIT_END");
                            break;

                        case upd_status.UPD_WAIT_RESTART:
                            Logger.Instance.Log(SEVERITY.INFO, "UPD_WAIT_RESTART");
                            break;

                        case upd_status.UPD_COMPLETE:
                            Logger.Instance.Log(SEVERITY.INFO, "UPD_COMPLETE");
                            Logger.Instance.Log(SEVERITY.INFO, "Sucessfully uploaded firmware");
                            break;

                        case upd_status.UPD_ERROR:
                            Logger.Instance.Log(SEVERITY.ERROR, "UPD_ERROR");
                            Logger.Instance.Log(SEVERITY.ERROR, "Failed to upload firmware");
                            break;
                    }
                    break;

                // channel status
                case bush_events.EV_CH_SC:
                    // Only CH_OPENED sets bIsConnected true. Each other listed state clears it,
                    // and an unlisted value leaves it as it was.
                    switch ((ch_state)Event)
                    {
                        case ch_state.CH_UNASS:
                            Logger.Instance.Log(SEVERITY.INFO, "CH_UNASS");
                            bIsConnected = false;
                            break;

                        case ch_state.CH_CLOSED:
                            Logger.Instance.Log(SEVERITY.INFO, "CH_CLOSED");
                            bIsConnected = false;
                            break;

                        case ch_state.CH_BINDING:
                            Logger.Instance.Log(SEVERITY.INFO, "CH_BINDING");
                            bIsConnected = false;
                            break;

                        case ch_state.CH_SEARCHING:
                            Logger.Instance.Log(SEVERITY.INFO, "CH_SEARCHING");
                            bIsConnected = false;
                            break;

                        case ch_state.CH_OPENED:
                            Logger.Instance.Log(SEVERITY.INFO, "CH_OPENED");
                            Logger.Instance.Log(SEVERITY.INFO, "Connection established.");
                            bIsConnected = true;
                            break;

                        case ch_state.CH_UNDEFINED:
                            Logger.Instance.Log(SEVERITY.INFO, "CH_UNDEFINED");
                            bIsConnected = false;
                            break;
                    }
                    break;

                default:
                    Logger.Instance.Log(SEVERITY.INFO, string.Format("[EVT] Type {0}, Event {1}", Type, Event));
                    break;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public string GetFirmwareVersion()
        {
            // Can block for about 3 s; see AntGetFirmwareVersion.
            return AntGetFirmwareVersion();
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public bool IsInitialized()
        {
            return bIsInitialized;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public bool IsConnected()
        {
            return bIsConnected;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public void StartMotorTest()
        {
            // Returns only after the roughly 14 s of repeated sends.
            AntStartMotorTest();
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public bool UploadFirmware(string FirmwareFile)
        {
            return AntUploadFirmware(FirmwareFile);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public void Close()
        {
            // The DLL is closed even if the disconnect fails.
            AntDisconnect();
            AntCloseBrarelioDll();
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public bool IsUploading()
        {
            // Only the five waiting states count as uploading. A finished or failed upload is told
            // apart by IsUploadComplete or IsUploadError.
            switch (UploadStatus)
            {
                case upd_status.UPD_WAIT_BOOT:
                case upd_status.UPD_WAIT_START:
                case upd_status.UPD_WAIT_BLOCK:
                case upd_status.UPD_WAIT_END:
                case upd_status.UPD_WAIT_RESTART:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public bool IsUploadComplete()
        {
            if (upd_status.UPD_COMPLETE == UploadStatus)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public bool IsUploadError()
        {
            if (upd_status.UPD_ERROR == UploadStatus)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public int GetUploadProgress()
        {
            return AntGetUploadProgress();
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public bool IsMotorTestRunning()
        {
            // Queries the device before checking, so each call costs a wrapper request. Both
            // CAL_RET_STARTED and CAL_RET_RUNNING count as running.
            AntGetCalibrationState();

            if (cal_states.CAL_RET_RUNNING == CalibrationState)
            {
                return true;
            }
            if (cal_states.CAL_RET_STARTED == CalibrationState)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public bool IsMotorTestComplete()
        {
            // Also queries the device first; only CAL_RET_CALIBRATED counts as complete.
            AntGetCalibrationState();

            if (cal_states.CAL_RET_CALIBRATED == CalibrationState)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public bool IsMotorTestError()
        {
            // Does not query the device. It reads the state stored by the last IsMotorTestRunning
            // or IsMotorTestComplete call, so one of those must run first for a current answer.
            // CAL_RET_STOPPED, including the initial value, returns true here, as do the four
            // listed error codes.
            switch (CalibrationState)
            {
                case cal_states.CAL_RET_STOPPED:
                case cal_states.CAL_RET_ERR_CADENCE:
                case cal_states.CAL_RET_ERR_SPEED:
                case cal_states.CAL_RET_ERR_TIMEOUT:
                case cal_states.CAL_RET_ERR_TORQUE:
                    return true;
            }

            return false;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public void StartRotorAlignment()
        {
            // Blocks for about one second between the two commands.
            AntStartRotorAlignment();
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public void ResetAlignmentData()
        {
            AntResetAlignmentData();
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public int GetPower()
        {
            return AntGetPower();
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public int GetPowerback()
        {
            return AntGetPowerBack();
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public int GetDistance()
        {
            return AntGetDistance();
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public bool ResetDistance()
        {
            return AntResetDistance();
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="Slope"></param>
        /// <returns></returns>
        public bool SetSlope(float Slope)
        {
            // Rounded, not truncated: 0.7f × 10 = 6.9999999, which is sent as 7, that is 0.7 %.
            return AntSetSlope((int)Math.Round(Slope * 10.0d));
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public string GetSerialNumber()
        {
            return AntGetSerialNumber();
        }
    }
}
