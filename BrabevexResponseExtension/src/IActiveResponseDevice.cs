/*
 * Declares the COM contract for an acquired device that reports button events and axis values. It
 * also declares the ResponseInfo record that carries each event across the interop boundary.
 */
using System;
using System.Runtime.InteropServices;

namespace BrabevexResponseExtension
{
    /// <summary>
    /// This is a dual interface, so callers can bind through the vtable or by DispId. Member order
    /// and DispIds are part of the contract.
    /// </summary>
    [Guid("00CD547B-61DA-43F8-930B-45F55BA7ED2D"), 
     InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IActiveResponseDevice
    {
        [DispId(1)]
        string getName();

        [DispId(2)]
        void getXYIndices(out int xIndex, out int yIndex);

        [DispId(3)]
        string processMessage(string message);

        [DispId(4)]
        uint getResponseCount();

        /// <summary>
        /// SizeParamIndex 1 ties the length of the data array to count. count goes in as the
        /// capacity and comes back as the number of entries written.
        /// </summary>
        [DispId(5)]
        void getResponseData(
            [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] ResponseInfo[] data,
            ref uint count);

        [DispId(6)]
        void clearResponseData();

        [DispId(7)]
        void pollAxisPositions(
            [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] double[] positions,
            ref uint count);

        [DispId(8)]
        void pollAxisChanges(
            [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] double[] changes,
            ref uint count);

        [DispId(9)]
        string getLastError();
    }

    /// <summary>
    /// Sequential layout keeps the fields in declared order for marshalling, so reordering them
    /// changes the binary layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ResponseInfo
    {
        public UInt32 buttonIndex;
        public byte useTime;
        public Int64 time;
        public UInt32 uncertainty;
    };
}
