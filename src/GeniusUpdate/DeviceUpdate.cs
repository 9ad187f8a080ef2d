/*
 * Runs one device firmware update as a step state machine. Run loops through START, CONNECT,
 * UPLOAD_FIRMWARE, ALIGN_ROTOR and TEST_END, doing the current step on each pass and setting the
 * next one. Progress goes to the main window through its dispatcher, and events go to the shared
 * Logger. One ManualResetEvent is the stop signal: Terminate sets it, which another thread may
 * also do, and every wait watches it. The loop ends once the event is set, whether by success, by
 * failure or by an outside request. The device is opened in CONNECT and closed when Run returns.
 */
using System;
using System.Threading;


namespace GeniusUpdate
{
    public class DeviceUpdate
    {
        private String SerialNumber;
        /// <summary>
        /// Current state of Run's loop. Each case advances it only when its step succeeds.
        /// </summary>
        private TEST_STEPS NextTestStep = TEST_STEPS.START;
        /// <summary>
        /// Null until CONNECT runs, and set back to null after Run closes it.
        /// </summary>
        private AntDevice DUT;
        /// <summary>
        /// Shared by Run, Wait and Terminate. Nothing resets it once it is set, so a finished
        /// instance's Run exits at once.
        /// </summary>
        private ManualResetEvent TerminateWorkerThreadEvent = new ManualResetEvent(false);
        private MainWindow MainWnd;
        private String FirmwareFile;

        public DeviceUpdate(MainWindow MainWnd, 
                 String SerialNumber,
                 String FirmwareFile)
       {
            this.MainWnd        = MainWnd;
            this.SerialNumber   = SerialNumber;
            this.FirmwareFile   = FirmwareFile;
        }

        /// <summary>
        /// Expands args into Format and passes the text and result code to the window's status
        /// delegate. Dispatcher.Invoke runs the delegate on the UI thread and blocks until it
        /// finishes. The literal four-character sequence backslash-r-backslash-n first becomes a
        /// real line break.
        /// </summary>
        private void UpdateStatus(TEST_RESULT TestResult, String Format, params Object[] args)
        {
            /* Hack to allow us to use linefeeds in rthe format string */
            Format = Format.Replace(@"\r\n", "\r\n");

            /* Trick to stop warning */
            string FormattedString = string.Format("{0}", string.Format(Format, args));
            MainWnd.Dispatcher.Invoke(MainWnd.m_DelegateUpdateStatus, TestResult, FormattedString);
        }
       
        /// <summary>
        /// Compares the reported version with an exact, case-sensitive Equals, then reports and
        /// logs either outcome.
        /// </summary>
        private Boolean CheckFirmwareVersion(String FirmwareVersion)
        {
            if (DUT.GetFirmwareVersion().Equals(FirmwareVersion))
            {
                UpdateStatus(TEST_RESULT.FIRMWARE_VERSION_OK, "Firmware version ok", DUT.GetFirmwareVersion());
                Logger.Instance.Log(SEVERITY.INFO, "Device firmware " + DUT.GetFirmwareVersion() + " matches expected value " + FirmwareVersion);
                return true;
            }
            else
            {
                UpdateStatus(TEST_RESULT.INVALID_FIRMWARE, "Wrong firmware version");
                Logger.Instance.Log(SEVERITY.WARNING, "Device firmware " + DUT.GetFirmwareVersion() + " doesn't match expected value " + FirmwareVersion);
                return false;
            } 
        }

        /// <summary>
        /// Waits on the stop event instead of sleeping, so a stop request cuts the wait short. It
        /// returns true after the full wait and false if stopped. For example, Wait(20) waits up to
        /// 20000 ms.
        /// </summary>
        private Boolean Wait(int WaitSeconds)
        {
            Logger.Instance.Log(SEVERITY.INFO, "Waiting for {0} seconds.", WaitSeconds);
            if (TerminateWorkerThreadEvent.WaitOne(WaitSeconds * 1000))
            {
                Logger.Instance.Log(SEVERITY.WARNING, "Worker thread terminated while waiting.");
                return false;
            }
            return true;
        }

        public void Terminate()
        {
            TerminateWorkerThreadEvent.Set();
        }

        public void Run()
        {
            // WaitOne(0) polls the event without blocking. Each pass runs exactly one step.
            while (!TerminateWorkerThreadEvent.WaitOne(0))
            {
                switch (NextTestStep)
                {
                    case TEST_STEPS.START:
                        UpdateStatus(TEST_RESULT.TEST_RUNNING, "Starting update");
                        NextTestStep = TEST_STEPS.CONNECT;
                        break;

                    case TEST_STEPS.CONNECT:
                        UpdateStatus(TEST_RESULT.TEST_RUNNING, "Connecting");
                        DUT = new AntDevice(SerialNumber);
                        if (!DUT.IsInitialized())
                        {
                            UpdateStatus(TEST_RESULT.TEST_FAILED, "ANT error");
                            Terminate();
                        }
                        else
                        { 
                            // Polls IsConnected once a second, giving the device up to 20 seconds
                            // to connect. A stop request during a wait ends the polling early.
                            for (int i = 0; i != 20; i++)
                            {
                                if (DUT.IsConnected())
                                {
                                    break;
                                }
                                if (!Wait(1))
                                {
                                    Terminate();
                                    break;
                                }
                            }
                            // Checked again because the loop above ends the same way on success,
                            // on timeout and on a stop request.
                            if (!DUT.IsConnected())
                            {
                                UpdateStatus(TEST_RESULT.TEST_FAILED, "ANT error");
                                Terminate();
                            }
                            else
                            {
                                NextTestStep = TEST_STEPS.UPLOAD_FIRMWARE;
                            }
                        }
                        break;

                    case TEST_STEPS.UPLOAD_FIRMWARE:
                        
                        // Starts the upload. The loop below polls its status once a second for up
                        // to 300 passes, about five minutes.
                        DUT.UploadFirmware(FirmwareFile);
                        UpdateStatus(TEST_RESULT.TEST_RUNNING, "Upload {0}%", 0);
                        for (int i = 0; i < 300; i++)
                        {
                            if (DUT.IsUploading())
                                UpdateStatus(TEST_RESULT.TEST_RUNNING, "Upload {0}%", DUT.GetUploadProgress());
                            if (DUT.IsUploadComplete())
                            {
                                UpdateStatus(TEST_RESULT.TEST_RUNNING, "Upload 100%, restarting brake...", DUT.GetUploadProgress());
                                NextTestStep = TEST_STEPS.ALIGN_ROTOR;
                                // The 20-second pause gives the device time to restart before
                                // alignment. A stop request during the pause ends the run even
                                // though NextTestStep has already advanced.
                                if (!Wait(20))
                                    Terminate();
                                break; 
                            }
                            if (DUT.IsUploadError())
                            {
                                Logger.Instance.Log(SEVERITY.WARNING, "Error during F/W upload.");
                                UpdateStatus(TEST_RESULT.TEST_FAILED, "Upload error");
                                Terminate();
                                break; 
                            }
                            if (!Wait(1))
                            {
                                Terminate();
                                break;
                            }
                        }

                        // Covers a timeout and a stop request; a completed upload and an upload
                        // error were already reported in the loop, so they pass this check.
                        if (!DUT.IsUploadComplete() && !DUT.IsUploadError()) 
                        {
                            // A set event here means a stop request rather than a timeout, so only
                            // a timeout is logged as an error. Both cases are reported as an
                            // upload error.
                            if (!TerminateWorkerThreadEvent.WaitOne(0))
                                Logger.Instance.Log(SEVERITY.ERROR, "Timeout during F/W upload.");
                            UpdateStatus(TEST_RESULT.TEST_FAILED, "Upload error");
                            Terminate();
                        }
                        break;
                    
                    case TEST_STEPS.ALIGN_ROTOR:
                        // Alignment gets a fixed 10 seconds. No completion status is read from the
                        // device, so success means only that the wait ran its full length.
                        DUT.StartRotorAlignment();
                        UpdateStatus(TEST_RESULT.TEST_RUNNING, "Performing rotor alignment...");
                        if (Wait(10))
                        {
                            Logger.Instance.Log(SEVERITY.INFO, "Rotor aligned.");
                            UpdateStatus(TEST_RESULT.TEST_RUNNING, "Rotor aligned");
                            NextTestStep = TEST_STEPS.TEST_END;
                        }
                        else
                        {
                            Terminate();
                        }

                        break;
                    case TEST_STEPS.TEST_END:
                        // Clears the device's stored alignment data, then reports success and
                        // stops the loop.
                        DUT.ResetAlignmentData();
                        Logger.Instance.Log(SEVERITY.INFO, "Rotor alignment data reset");
                        UpdateStatus(TEST_RESULT.TEST_OK, "Update ok");
                        Terminate();
                        break;
                }
            }

            // Reached on every exit from the loop. DUT is still null only if the run stopped
            // before CONNECT.
            if (DUT != null)
            {
                DUT.Close();
                DUT = null;
            }
        }
    }
}
