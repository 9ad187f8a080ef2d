/*
 * Fixed-layout records for scores and programs, plus update states and a version triple.
 * Sequential layout with Pack = 2 keeps the declared field order and aligns no field past two
 * bytes, so marshalled sizes and offsets stay fixed.
 */
using System;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 2)]
public struct score_header {
    public byte version;
    public byte programID;
    public byte userID;
    public byte reserved;
    public uint TimeStamp;
    public uint TotalDist;
    public uint Size;
    public ushort PageIndex;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)] public String user_name;
    public byte reserved_2;
    public uint pc_id;
};

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 2)]
public struct score_data {
    public ushort  time;
    public short   level;
    public uint    distance;
    public ushort  speed;
    public ushort  power;
    public byte    flags;
    public byte    cadence;
    public byte    balance;
    public byte    heartrate;
};

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 2)]
public struct program_header {
    public byte    version;
    public byte    ID;
    public byte    type;
    public byte    subType;
    public byte programClass;
    public byte tot_segments;
    public ushort reserved;
    public uint total_time_dist;
    public uint route_date;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)] public string program_name;
    public byte quickSelectIdx;
    public byte custom_free;
    public byte reserved_2;
    public uint pc_id;
};

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 2)]
public struct program_data {
    public uint curr_time_dist;
    public short   level;
};

public enum upd_status
{
    UPD_IDLE,
    UPD_WAIT_BOOT,
    UPD_WAIT_START,
    UPD_WAIT_BLOCK,
    UPD_WAIT_END,
    UPD_WAIT_RESTART,
    UPD_COMPLETE,
    UPD_ERROR
}

public struct version_data 
{
        public Byte  major;
        public Byte  minor;
        public UInt16 build; 
}
