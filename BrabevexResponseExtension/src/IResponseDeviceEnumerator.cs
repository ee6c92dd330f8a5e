/*
 * Declares the COM entry point that counts devices and returns one by index, with getLastError
 * reporting the last failure.
 */
using System;
using System.Runtime.InteropServices;

namespace BrabevexResponseExtension
{
    [Guid("7F2C1D70-B69A-4488-817E-17140910773B"), 
     InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IResponseDeviceEnumerator
    {
        [DispId(1)]
        UInt32 getDeviceCount();

        /// <summary>
        /// Callers should pass an index below the value from getDeviceCount.
        /// </summary>
        [DispId(2)]
        IResponseDevice getDevice(UInt32 index);

        [DispId(3)]
        string getLastError();
    }
}
