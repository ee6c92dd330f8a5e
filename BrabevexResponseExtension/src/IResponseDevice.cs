/*
 * Declares the COM contract for a device before it is acquired: its name, properties, button and
 * axis names, and the acquire call that returns the active interface. It also declares the
 * AxisType enum used to report axis kinds.
 */
using System;
using System.Runtime.InteropServices;

namespace BrabevexResponseExtension
{
    [Guid("0AA36774-958A-48F1-BC84-E80E3E91A7AA"), 
     InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IResponseDevice
    {
        [DispId(1)]
        string getName();

        [DispId(2)]
        byte getPropertiesViewable();

        [DispId(3)]
        void showProperties(IntPtr parentWindow);

        [DispId(4)]
        void setDefaults();

        [DispId(5)]
        string getProperties();

        [DispId(6)]
        void setProperties(string parameters);

        [DispId(7)]
        UInt32 getButtonCount();

        /// <summary>
        /// As with the other array methods, size goes in as the array capacity and comes back as
        /// the number of names written.
        /// </summary>
        [DispId(8)]
        void getButtonNames(
            [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] string[] names,
            ref uint size);

        [DispId(9)]
        IActiveResponseDevice acquire(byte useButtons, byte useAxes);

        [DispId(10)]
        void getAxisCount(out uint count, out AxisType type);

        [DispId(11)]
        void getAxisNames(
            [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] string[] names,
            ref uint size);

        [DispId(12)]
        string getLastError();
    }

    public enum AxisType
    {
        AT_RELATIVE		= 0,
        AT_ABSOLUTE		= 1,
        /// <summary>
        /// Gives the enum a member at the top of the 32-bit signed range.
        /// </summary>
        AT_FORCE_DWORD  = 0x7fFFffFF
    };
}
