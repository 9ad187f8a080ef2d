/*
 * Exposes a native library's exported functions to managed code through platform invoke: startup
 * and shutdown, per-device connection control, transfer of programs and scores, live readings,
 * setpoints, calibration, firmware upload and an event callback. Three helpers turn returned
 * status enums into display text. Callers invoke the imports directly, and the class holds no
 * state apart from its event plumbing. Native events reach managed code only after InitWrapper has
 * handed the static cbEventCallback delegate to SetEventHandler. From then on, EventCallback
 * forwards each event to the handlers subscribed to BushidoEventDelegate.
 */
using System.Runtime.InteropServices;
using System;
using System.Linq;
using System.Text;

namespace GeniusUpdate
{
static class BrarelioANTwrapper
{
    #region Init-/Closing-funtions

    /// <summary>
    /// Every import uses ExactSpelling, so no A/W-suffixed names are tried and the DLL must export
    /// exactly these names. The bool results use the default 4-byte BOOL marshaling, where any
    /// nonzero value is true. File names are not case-sensitive on Windows, so "EbeBrarelioAnt.dll" and
    /// "EbeBrarelioANT.dll" load the same library.
    /// </summary>
    [DllImport("EbeBrarelioAnt.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern bool Init();

    [DllImport("EbeBrarelioAnt.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern bool Close();

    #endregion Init/Close-funtions

    #region general Connection-routines

    /// <summary>
    /// dev_nr is a UInt16, so device numbers span 0 to 65535; GetDeviceNr returns the same width,
    /// so a number read back there can be passed straight to Connect.
    /// </summary>
    [DllImport("EbeBrarelioANT.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern bool Connect(DEVICE_TYPES device_type, UInt16 dev_nr);       // connects the Ant-channel to the Antfe-device

    [DllImport("EbeBrarelioANT.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern bool Disconnect(DEVICE_TYPES device_type);   // disconnects the Ant-channel to the Antfe-device
    /// <summary>
    /// SetTxPower returns void, so unlike the neighbouring calls it gives the caller no flag
    /// telling whether the power value was accepted.
    /// </summary>
    [DllImport("EbeBrarelioANT.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern void SetTxPower(Byte power);

    [DllImport("EbeBrarelioANT.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern bool AddDevice(DEVICE_TYPES device_type);

    [DllImport("EbeBrarelioAnt.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern bool RemoveDevice(DEVICE_TYPES device_type);

    /// <summary>
    /// devicelist is passed as a pointer to a single enum-sized slot that the native side fills,
    /// while the Byte result comes back separately from the same call.
    /// </summary>
    [DllImport("EbeBrarelioAnt.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern Byte GetAssignedDeviceList(out DEVICE_TYPES devicelist);

    /// <summary>
    /// The returned ch_state is marshaled as its underlying integer; GetChStateText turns it into a
    /// display label.
    /// </summary>
    [DllImport("EbeBrarelioAnt.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern ch_state GetChStatus(DEVICE_TYPES device_type);

    [DllImport("EbeBrarelioAnt.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern UInt16 GetDeviceNr(DEVICE_TYPES device_type);

    /// <summary>
    /// A StringBuilder is marshaled as a writable character buffer sized by its Capacity, and with
    /// the default DllImport character set the text is converted from ANSI, so the caller must
    /// create it with enough capacity for the serial written into it.
    /// </summary>
    [DllImport("EbeBrarelioAnt.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern bool GetSerialNumber(DEVICE_TYPES device_type, StringBuilder serial);

    /// <summary>
    /// version is passed by reference, so the native side works on the caller's struct in place,
    /// and the struct's field layout has to match the native definition for values to land in the
    /// right fields.
    /// </summary>
    [DllImport("EbeBrarelioAnt.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern bool GetFirmwareVersion(DEVICE_TYPES device_type, ref version_data version);

    [DllImport("EbeBrarelioAnt.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern bool GetBrakeSerial(StringBuilder serial);

    [DllImport("EbeBrarelioAnt.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern bool GetBrakeVersion(ref version_data version);

    [DllImport("EbeBrarelioAnt.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern bool SetAppMode(DEVICE_TYPES device_type, Byte mode);

    [DllImport("EbeBrarelioAnt.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern Byte GetAppMode(DEVICE_TYPES device_type);

    [DllImport("EbeBrarelioAnt.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern Byte GetBatteryState(DEVICE_TYPES device_type);

    [DllImport("EbeBrarelioAnt.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern bool KeepAlive(DEVICE_TYPES device_type);

    #endregion general Connection-routines

    #region Program-mode routines

    /// <summary>
    /// The program-mode imports take a Byte index, so slots 0 to 255 can be addressed; a wider
    /// value needs a cast that keeps the low 8 bits, so (byte)256 becomes 0 and addresses the first
    /// slot.
    /// </summary>
    [DllImport("EbeBrarelioANT.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern bool DownloadProgramHeaders();    // reads the program headers from the Brarelio brake

    [DllImport("EbeBrarelioANT.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern bool GetProgramHeader(Byte index, ref program_header prg_hdr);   // retrieves the program header structure

    [DllImport("EbeBrarelioANT.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern bool DownloadProgramData(Byte index);  // reads the program data from the Brarelio brake

    [DllImport("EbeBrarelioANT.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern bool GetProgramData(Byte index, ref bushido_program prg_data);     // retrieves the program data structure

    [DllImport("EbeBrarelioANT.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern bool SetProgramData(Byte index, ref bushido_program prg_data);     // overwrites one of the existing programs

    [DllImport("EbeBrarelioANT.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern bool UploadProgram(Byte index);    // upload program to the brake

    [DllImport("EbeBrarelioANT.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern bool AddProgram();

    [DllImport("EbeBrarelioAnt.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern bool DeleteProgram(Byte index);    // delete program on Genius

    #endregion Program-mode routines

    #region Score-mode funktions

    /// <summary>
    /// Score indices are UInt16 rather than Byte, so score headers and data can be addressed from 0
    /// to 65535, a wider range than the program slots above.
    /// </summary>
    [DllImport("EbeBrarelioAnt.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern bool DownloadScoreHeaders();

    [DllImport("EbeBrarelioAnt.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern bool GetScoreHeader(UInt16 index, ref score_header score_hdr);

    [DllImport("EbeBrarelioAnt.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern bool DownloadScoreData(UInt16 index);

    [DllImport("EbeBrarelioAnt.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern bool GetScoreData(UInt16 index, ref score_data score_el);

    /// <summary>
    /// None of the three calls for a new score takes an index, unlike GetScoreHeader and
    /// GetScoreData, so the new score is described only by the header and data structs passed by
    /// reference.
    /// </summary>
    [DllImport("EbeBrarelioAnt.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern bool SetNewScoreHeader(ref score_header score_hdr);

    [DllImport("EbeBrarelioAnt.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern bool AddNewScoreData(ref score_data score_el);

    [DllImport("EbeBrarelioAnt.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern bool UploadNewScore();

    [DllImport("EbeBrarelioAnt.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern Byte GetScoreProgress();

    #endregion Score-mode routines

    #region GetFunctions

    /// <summary>
    /// Both StringBuilder buffers are written by the native side, so each needs enough capacity for
    /// its string before the call.
    /// </summary>
    [DllImport("EbeBrarelioAnt.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern bool GetUSB_Info(StringBuilder usb_prod_string, StringBuilder usb_serial);

    [DllImport("EbeBrarelioAnt.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern float GetSpeed();

    /// <summary>
    /// GetDistance returns a UInt32, so distance is a non-negative whole number up to 4294967295;
    /// ResetDistance below reports its own success flag.
    /// </summary>
    [DllImport("EbeBrarelioAnt.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern UInt32 GetDistance();

    [DllImport("EbeBrarelioAnt.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern bool ResetDistance();

    /// <summary>
    /// GetPower and GetPowerBack return separate UInt16 readings from 0 to 65535, which the inline
    /// comments tell apart as coming from the sensor and from the trainer.
    /// </summary>
    [DllImport("EbeBrarelioAnt.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern UInt16 GetPower(); // über Sensor

    [DllImport("EbeBrarelioAnt.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern UInt16 GetPowerBack(); // von trainer

    [DllImport("EbeBrarelioAnt.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern Byte GetCadence();

    [DllImport("EbeBrarelioAnt.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern Byte GetBalance();

    [DllImport("EbeBrarelioAnt.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern Byte GetHeartRate();

    /// <summary>
    /// GetSteerAngle returns a signed int, unlike the unsigned readings around it, so negative
    /// angles can come back.
    /// </summary>
    [DllImport("EbeBrarelioAnt.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern int GetSteerAngle();

    [DllImport("EbeBrarelioAnt.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern UInt16 GetAlarmStatus();

    #endregion GetFunctions

    #region SetFunctions

    /// <summary>
    /// slope is a signed short, so values from -32768 to 32767 can be sent, including negative
    /// slopes.
    /// </summary>
    [DllImport("EbeBrarelioAnt.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern bool SetSlope(short slope);

    [DllImport("EbeBrarelioAnt.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern bool SetPowerSetpoint(UInt16 power);

    [DllImport("EbeBrarelioAnt.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern bool SetHR_Setpoint(byte hr);

    [DllImport("EbeBrarelioAnt.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern bool SetHB_Device(byte on_off);

    /// <summary>
    /// weight is a single byte, so only 0 to 255 fit; a larger int needs an explicit cast that
    /// keeps the low 8 bits, so (byte)300 sends 44.
    /// </summary>
    [DllImport("EbeBrarelioAnt.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern bool SetUserWeight(byte weight);

    /// <summary>
    /// The four aerodynamic setters each pass one float by value and each report their own success
    /// flag.
    /// </summary>
    [DllImport("EbeBrarelioAnt.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern bool SetAirDensity(float density);

    [DllImport("EbeBrarelioAnt.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern bool SetAirResistance(float resistance);

    [DllImport("EbeBrarelioAnt.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern bool SetFrontalArea(float area);

    [DllImport("EbeBrarelioAnt.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern bool SetWindSpeed(float speed);

    #endregion SetFunctions

    #region Calibration

    [DllImport("EbeBrarelioAnt.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern bool GetCalibrationState(ref calibration_state cs);

    /// <summary>
    /// state is a raw Byte rather than an enum; progress is read back through GetCalibrationState,
    /// which works on a calibration_state struct passed by reference.
    /// </summary>
    [DllImport("EbeBrarelioAnt.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern bool StartStopCalibration(Byte state);

    #endregion Calibration

    #region Firmware Updater

    /// <summary>
    /// fw_data is a raw pointer, so the image must already sit in unmanaged or pinned memory that
    /// stays valid and unmoved at least for the call, with length giving how much is read; dev_type
    /// is a plain Byte here, unlike the DEVICE_TYPES taken by the progress and status calls below.
    /// </summary>
    [DllImport("EbeBrarelioAnt.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern bool UploadFirmware(Byte dev_type, IntPtr fw_data, UInt32 length);

    /// <summary>
    /// GetUpdateProgress returns a Byte and GetUpdateStatus an upd_status for the same device type;
    /// GetUpdateStateText turns the latter into text.
    /// </summary>
    [DllImport("EbeBrarelioAnt.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern Byte GetUpdateProgress(DEVICE_TYPES device_type);

    [DllImport("EbeBrarelioAnt.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern upd_status GetUpdateStatus(DEVICE_TYPES device_type);

    /// <summary>
    /// CancelUpDownLoad returns nothing, so it gives the caller no success flag.
    /// </summary>
    [DllImport("EbeBrarelioAnt.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern void CancelUpDownLoad(DEVICE_TYPES device_type);

    #endregion Firmware Updater

    #region Event Callback

    /// <summary>
    /// Held in a static field so the delegate stays reachable for the class's lifetime; the native
    /// side keeps only a function pointer, and if the delegate were collected after
    /// SetEventHandler, a later native event would call into freed memory.
    /// </summary>
    static ANT_EVENT_FUNC cbEventCallback = new ANT_EVENT_FUNC(EventCallback);

    [DllImport("EbeBrarelioAnt.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern void SetEventHandler(ANT_EVENT_FUNC pfEvent);

    public static event ANT_EVENT_FUNC BushidoEventDelegate = null;

    /// <summary>
    /// dbg_string is marshaled with the default DllImport character set, so it is passed as a
    /// null-terminated ANSI copy of the managed string.
    /// </summary>
    [DllImport("EbeBrarelioAnt.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern bool SendDebugString(DEVICE_TYPES device_type, string dbg_string);

    #endregion Event Callback

    #region Some simpy Wrappers

    /// <summary>
    /// InitWrapper only registers the callback and does not call Init, so starting the library is a
    /// separate step for the caller.
    /// </summary>
    public static bool InitWrapper()
    {
        try
        {
            // Any exception here, for example the DLL or entry point not being found, returns
            // false, because no events will then reach BushidoEventDelegate.
            SetEventHandler(cbEventCallback);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Runs for each native event through cbEventCallback; the subscriber check means an event
    /// arriving with no handler attached is dropped, so no null reference is raised.
    /// </summary>
    static void EventCallback(Byte Type, short Event)
    {
        if (BushidoEventDelegate != null)
            BushidoEventDelegate(Type, Event);
    }


    /// <summary>
    /// Maps each known calibration state to a fixed label; any other value, such as an integer cast
    /// to cal_states that matches no member, falls to the default and returns "UNDEFINED".
    /// </summary>
    public static string GetCalStateText(cal_states CalState)
    {
        switch (CalState)
        {
            case cal_states.CAL_RET_STOPPED:
                return "STOPPED";
            case cal_states.CAL_RET_STARTED:
                return "STARTED";
            case cal_states.CAL_RET_RUNNING:
                return "RUNNING";
            case cal_states.CAL_RET_CALIBRATED:
                return "CALIBRATED";
            case cal_states.CAL_RET_UNCALIBRATED:
                return "UNCALIBRATED";
            case cal_states.CAL_RET_ERR_VALUES:
                return "VALUE ERROR";
            case cal_states.CAL_RET_ERR_CADENCE:
                return "CADANCE ERROR";
            case cal_states.CAL_RET_ERR_SPEED:
                return "SPEED ERROR";
            case cal_states.CAL_RET_ERR_TIMEOUT:
                return "TIMEOUT ERROR";
            case cal_states.CAL_RET_ERR_TORQUE:
                return "TORQUE ERROR";
            default:
                return "UNDEFINED";
        }
    }
    /// <summary>
    /// Labels mostly follow the member names, but CH_OPENED maps to "OPEN" and CH_UNASS to
    /// "UNASSIGNED"; unknown values return "UNDEFINED".
    /// </summary>
    public static string GetChStateText(ch_state ChState)
    {
        switch (ChState)
        {
            case ch_state.CH_UNASS:
                return "UNASSIGNED";
            case ch_state.CH_CLOSED:
                return "CLOSED";
            case ch_state.CH_BINDING:
                return "BINDING";
            case ch_state.CH_SEARCHING:
                return "SEARCHING";
            case ch_state.CH_OPENED:
                return "OPEN";
            default:
                return "UNDEFINED";
        }
    }
	
	/// <summary>
	/// Labels here name a stage rather than repeat the member, so the waiting states map to
	/// ENTER_BOOT, PROG_START, UPLOADING, PROG_END and RESTARTING; unknown values give "UNDEFINED",
	/// as in the other two mappers.
	/// </summary>
	public static string GetUpdateStateText(upd_status UpdState)
	{
		switch(UpdState)
		{
            case upd_status.UPD_IDLE:
				return "IDLE";
			case upd_status.UPD_WAIT_BOOT:
				return "ENTER_BOOT";
			case upd_status.UPD_WAIT_START:
				return "PROG_START";
			case upd_status.UPD_WAIT_BLOCK:
				return "UPLOADING";
			case upd_status.UPD_WAIT_END:
				return "PROG_END";
			case upd_status.UPD_WAIT_RESTART:
				return "RESTARTING";
			case upd_status.UPD_COMPLETE:
				return "COMPLETE";
			case upd_status.UPD_ERROR:
				return "ERROR";
			default:
				return "UNDEFINED";
		}
	}

    #endregion Some simpy Wrappers
}
}
