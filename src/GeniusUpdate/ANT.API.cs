/*
 * Declares callback signatures; the Cdecl attribute lets unmanaged code call ANT_EVENT_FUNC
 * delegates through a function pointer.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace GeniusUpdate
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ANT_EVENT_FUNC(Byte Type, Int16 Event);
    public delegate bool DelegateShowInstructionWindow(List<String> InstructionText);
}
