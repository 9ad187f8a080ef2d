/*
 * Stand-in for the brake's ANT driver DLL (EbeBrarelioAnt.dll).
 * It simulates one Genius brake behind an ANT USB stick so that the program's
 * calls run without the device: channel, firmware upload, motor test and the
 * brake's readings. Only the exports that AntDevice calls are here.
 * Linux: gcc -shared -fPIC -o libEbeBrarelioAnt.so EbeBrarelioAnt.c
 * Windows (MinGW): gcc -shared -o EbeBrarelioAnt.dll EbeBrarelioAnt.c
 */
#include <stdio.h>
#include <string.h>

/* values of the enums in AntTypes.cs and GeniusUpdateTYPES.cs */
enum { GENIUS = 2, DLL_VERSION = 14 };
enum { EV_UPD_SC = 16, EV_CH_SC = 192 };
enum { CH_CLOSED = 1, CH_SEARCHING = 3, CH_OPENED = 4 };
enum { CAL_RET_STARTED = 1, CAL_RET_RUNNING = 2, CAL_RET_CALIBRATED = 3, CAL_RET_UNCALIBRATED = 4 };
enum { CAL_INFO = 2 };
enum { UPD_IDLE, UPD_WAIT_BOOT, UPD_WAIT_START, UPD_WAIT_BLOCK, UPD_WAIT_END, UPD_WAIT_RESTART, UPD_COMPLETE, UPD_ERROR };

typedef void (*ANT_EVENT_FUNC)(unsigned char type, short event);

typedef struct
{
    unsigned char major;
    unsigned char minor;
    unsigned short build;
} version_data;

#pragma pack(push, 2)
typedef struct
{
    unsigned char state;
    short cal_value;
} calibration_state;
#pragma pack(pop)

static const version_data StubVersion = { 1, 0, 0 };
static const version_data BrakeFirmware = { 1, 0, 1 };

static struct
{
    ANT_EVENT_FUNC handler;
    int channel;
    unsigned short dev_nr;
    int upd_state;
    unsigned int fw_length;
    unsigned int fw_sent;
    int cal_state;
} ant;

static void raise_event(unsigned char type, short event)
{
    if (ant.handler)
        ant.handler(type, event);
}

static void set_channel(int state)
{
    ant.channel = state;
    raise_event(EV_CH_SC, (short)state);
}

static void set_update(int state)
{
    ant.upd_state = state;
    raise_event(EV_UPD_SC, (short)state);
}

int Init(void)
{
    memset(&ant, 0, sizeof(ant));
    ant.channel = CH_CLOSED;
    ant.cal_state = CAL_RET_UNCALIBRATED;
    return 1;
}

int Close(void)
{
    ant.handler = NULL;
    return 1;
}

void SetEventHandler(ANT_EVENT_FUNC pfEvent)
{
    ant.handler = pfEvent;
}

int GetFirmwareVersion(int device_type, version_data *version)
{
    static const version_data none = { 0, 0, 0 };

    if (device_type == DLL_VERSION)
        *version = StubVersion;
    else if (device_type == GENIUS)
        *version = ant.channel == CH_OPENED ? BrakeFirmware : none;
    else
        return 0;
    return 1;
}

int AddDevice(int device_type)
{
    return device_type == GENIUS;
}

int Connect(int device_type, unsigned short dev_nr)
{
    if (device_type != GENIUS)
        return 0;
    ant.dev_nr = dev_nr;
    set_channel(CH_SEARCHING);
    set_channel(CH_OPENED);
    return 1;
}

int Disconnect(int device_type)
{
    if (device_type != GENIUS)
        return 0;
    set_channel(CH_CLOSED);
    return 1;
}

/* The image is freed by the caller right after this call: only its length is kept. */
int UploadFirmware(unsigned char dev_type, const unsigned char *fw_data, unsigned int length)
{
    if (dev_type != GENIUS || fw_data == NULL || length == 0)
    {
        set_update(UPD_ERROR);
        return 0;
    }
    ant.fw_length = length;
    ant.fw_sent = 0;
    set_update(UPD_WAIT_BOOT);
    return 1;
}

/* Each poll moves the transfer one step on: one block is a tenth of the image. */
unsigned char GetUpdateProgress(int device_type)
{
    unsigned int block = (ant.fw_length + 9) / 10;

    switch (ant.upd_state)
    {
        case UPD_WAIT_BOOT:
            set_update(UPD_WAIT_START);
            break;
        case UPD_WAIT_START:
            set_update(UPD_WAIT_BLOCK);
            /* fall through: the first block goes out with the start */
        case UPD_WAIT_BLOCK:
            ant.fw_sent += block;
            if (ant.fw_sent >= ant.fw_length)
            {
                ant.fw_sent = ant.fw_length;
                set_update(UPD_WAIT_END);
                set_update(UPD_WAIT_RESTART);
                set_update(UPD_COMPLETE);
            }
            break;
    }
    return ant.fw_length ? (unsigned char)(100ull * ant.fw_sent / ant.fw_length) : 0;
}

int GetSerialNumber(int device_type, char *serial)
{
    if (device_type != GENIUS || ant.channel != CH_OPENED)
        return 0;
    sprintf(serial, "%u", ant.dev_nr);
    return 1;
}

/* the simulated brake stands still */
unsigned short GetPower(void)
{
    return 0;
}

unsigned short GetPowerBack(void)
{
    return 0;
}

unsigned int GetDistance(void)
{
    return 0;
}

int ResetDistance(void)
{
    return 1;
}

int SetSlope(short slope)
{
    return 1;
}

int StartStopCalibration(unsigned char action)
{
    if (action == CAL_INFO && (ant.cal_state == CAL_RET_STARTED || ant.cal_state == CAL_RET_RUNNING))
        ant.cal_state++;
    return 1;
}

int GetCalibrationState(calibration_state *cs)
{
    cs->state = (unsigned char)ant.cal_state;
    cs->cal_value = 0;
    return 1;
}

int SendDebugString(int device_type, const char *dbg_string)
{
    if (device_type != GENIUS)
        return 0;
    if (strcmp(dbg_string, "calsrt") == 0)
        ant.cal_state = CAL_RET_STARTED;
    else if (strcmp(dbg_string, "reset") == 0)
    {
        set_channel(CH_SEARCHING);
        set_channel(CH_OPENED);
    }
    /* "alm" clears the rotor alignment data, which the simulated brake does not hold */
    else if (strcmp(dbg_string, "alm") != 0 && strcmp(dbg_string, "fintest") != 0)
        return 0;
    return 1;
}
