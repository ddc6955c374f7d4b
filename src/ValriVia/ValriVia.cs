/*
 * Declares COM interop types for an exchange client: a call-info struct whose strings marshal as
 * BSTRs, a call-state enum, a dispatch event interface with its delegate-based event view, and the
 * RanCom interface the program calls. The NewCall2 and CallStateChanged2 events reach .NET
 * handlers through _IRanComEvents_Event, which ComEventInterface ties to the dispatch interface
 * _IRanComEvents. The TypeIdentifier attributes give these local declarations a shared identity
 * scope, so they are treated as equivalent to the matching type-library types.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ValriVia
{
    /// <summary>
    /// Sequential layout with Pack = 4 keeps the field order and alignment as declared, so
    /// reordering fields or changing their types breaks the native layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    [Guid("F64B86C1-6917-45E2-B542-4EED66171581")]
    [TypeIdentifier("7469a0e3-66b4-4981-9af4-7be4b4c1a73f", "ValriVia.CallInfo2")]
    public struct CallInfo2
    {
        [MarshalAs(UnmanagedType.BStr)] public string Phone;

        [MarshalAs(UnmanagedType.BStr)] public string CallerId;

        [MarshalAs(UnmanagedType.BStr)] public string CalledId;

        [MarshalAs(UnmanagedType.BStr)] public string CallerIdName;

        [MarshalAs(UnmanagedType.BStr)] public string CalledIdName;

        [MarshalAs(UnmanagedType.BStr)] public string ConnectedId;

        [MarshalAs(UnmanagedType.BStr)] public string RedirectingId;

        [MarshalAs(UnmanagedType.BStr)] public string RedirectionId;

        /// <summary>
        /// Declared as short to match a 2-byte native field; bool would marshal as a 4-byte value
        /// and shift every later field.
        /// </summary>
        public short IsInternal;

        public short IsIncoming;

        public int CO;

        [MarshalAs(UnmanagedType.BStr)] public string DDIName;

        [MarshalAs(UnmanagedType.BStr)] public string DDINumber;
    }

    [Guid("75591E12-43AC-4790-8AA1-652684573E02")]
    [TypeIdentifier("7469a0e3-66b4-4981-9af4-7be4b4c1a73f", "ValriVia.CallState")]
    public enum CallState
    {
        /// <summary>
        /// These numbers are the values the native side sends, so they must stay as written.
        /// </summary>
        state_idle = 0,
        state_connected = 1,
        state_ringing = 2,
        state_dialing = 3,
        state_busy = 4,
        state_hold = 5
    }

    [TypeIdentifier]
    [ComImport]
    [Guid("EB1FE0B9-4CCD-48FA-87C9-2819354EB3C2")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface _IRanComEvents
    {
        /// <summary>
        /// DispId values identify the event methods to the dispatch source. NewCall2 takes line_id
        /// first, while CallStateChanged2 takes call_id first.
        /// </summary>
        [DispId(6)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void NewCall2([In] int line_id, [In] int call_id);

        [DispId(8)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void CallStateChanged2([In] int call_id, [In] int line_id, [In] CallState call_state);
    }

    [TypeIdentifier("7469a0e3-66b4-4981-9af4-7be4b4c1a73f",
        "ValriVia._IRanComEvents_CallStateChanged2EventHandler")]
    public delegate void _IRanComEvents_CallStateChanged2EventHandler([In] int call_id, [In] int line_id,
        [In] CallState call_state);

    [Guid("5a3e0696-5f11-3b7b-9f2e-b36d428f5548")]
    [TypeIdentifier("7469a0e3-66b4-4981-9af4-7be4b4c1a73f", "ValriVia._IRanComEvents_Event")]
    [ComImport]
    [ComEventInterface(typeof(ValriVia._IRanComEvents), typeof(ValriVia._IRanComEvents))]
    public interface _IRanComEvents_Event
    {
        event _IRanComEvents_NewCall2EventHandler NewCall2;

        event _IRanComEvents_CallStateChanged2EventHandler CallStateChanged2;
    }

    [TypeIdentifier("7469a0e3-66b4-4981-9af4-7be4b4c1a73f", "ValriVia._IRanComEvents_NewCall2EventHandler")]
    public delegate void _IRanComEvents_NewCall2EventHandler([In] int line_id, [In] int call_id);

    /// <summary>
    /// The exchange client: the calls the program makes on it, and the events of
    /// _IRanComEvents_Event.
    /// </summary>
    public interface RanCom : _IRanComEvents_Event
    {
        void Connect(string server, string user, string password);
        string[] GetLineNames();
        int OpenLine(string name);
        void CloseLine(int lineId);
        void SetACDMode(int lineId, int time);
        void SetACD(int lineId, bool on);
        void Redirect(int callId, string phone);
        void Dial2(int lineId, string phone);
        CallInfo2 GetCallInfo2(int callId);
        void Disconnect();
    }
}
