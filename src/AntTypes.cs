/*
 * Declares the numeric codes and packed structs shared with the native ANT DLL. Device types are
 * passed to the wrapper calls. Event types and channel states are decoded in AntDevice's event
 * callback. Calibration actions and states are used when polling the motor test. All of them cross
 * the native boundary as plain numbers.
 */
using System.Runtime.InteropServices;

// device types known by the ANT communication DLL
public enum DEVICE_TYPES
{
    BUSHIDO_DISPLAY = 0,
    BUSHIDO_BRAKE = 1,
    GENIUS = 2,
    VORTEX = 3,
    STEER_CONTROL = 4,
    CURSOR_CONTROL = 5,
    ANT_HEART_BELT = 6,
    ANT_SPD_CAD_SENSOR = 7,
    ANT_POWER_SENSOR = 8,
    ANT_MULTI_SPD_DIST = 9,
    ANT_WEIGHT_SCALE = 10,
    ANT_BLOODPRESSURE = 11,
    ANT_STRIDE_SPD_DIST = 12,
    DLL_VERSION = 14,
    NO_DEVICE = 221,
    DEVICE_NOT_FOUND = 238
}

// event types reported by the ANT communication DLL
public enum bush_events
{
    EV_SYSTEM = 1,
    EV_UPD_SC = 16,
    EV_UPD_BMM = 17,
    EV_PROGRAM_HDR = 32,
    EV_PROGRAM_DOWNLOAD = 33,
    EV_PROGRAM_UPLOAD = 34,
    EV_PROGRAM_ADD = 35,
    EV_PROGRAM_DELETE = 36,
    EV_SCORE_HDR = 48,
    EV_SCORE_DOWNLOAD = 49,
    EV_SCORE_UPLOAD = 50,
    EV_KEYPAD = 75,
    EV_APPMODE_SC = 160,
    EV_APPMODE_BMM = 161,
    EV_CH_SC = 192,
    EV_CH_BMM = 193,
    EV_CALIBRATION = 64,
    EV_UNDEFINED = 255
}

public enum bush_prog_defs
{
    NUM_SEGS = 99,
    NUM_PROGS = 192
}

/// <summary>
/// Pack = 2 lays out the header and the inlined segment array in sequence, with at most 2-byte
/// alignment. ByValArray fixes data at NUM_SEGS (99) elements, and the marshaller rejects an array
/// of another length.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 2)]
public struct bushido_program
{
    public program_header header;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = (int)bush_prog_defs.NUM_SEGS)]
    public program_data[] data;
}

// calibration states
public enum cal_states
{
    CAL_RET_STOPPED = 0,
    CAL_RET_STARTED = 1,
    CAL_RET_RUNNING = 2,
    CAL_RET_CALIBRATED = 3,
    CAL_RET_UNCALIBRATED = 4,
    CAL_RET_ERR_VALUES = 129,
    CAL_RET_ERR_CADENCE = 130,
    CAL_RET_ERR_SPEED = 131,
    CAL_RET_ERR_TIMEOUT = 132,
    CAL_RET_ERR_TORQUE = 133,
    CAL_RET_UNKNOWN = 255
}

public enum calibration_actions
{
    CAL_STOP = 0,
    CAL_START = 1,
    CAL_INFO = 2
}

/// <summary>
/// With Pack = 2 the short sits at offset 2 after the byte, giving a 4-byte struct. AntDevice reads
/// only state, cast to cal_states.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 2)]
public struct calibration_state
{
    public byte state;
    public short cal_value;
}

// ANT channel states
public enum ch_state
{
    CH_UNASS = 0,
    CH_CLOSED = 1,
    CH_BINDING = 2,
    CH_SEARCHING = 3,
    CH_OPENED = 4,
    CH_UNDEFINED = 255
}
