/*
 * Declares the native entry points of EldeVel.dll as P/Invoke methods so managed code can do
 * several things: open HID devices by vendor, product, interface and collection numbers or by a
 * device string, exchange feature, input and output reports, read descriptor strings and query
 * connection state. Every import uses the Cdecl convention. Each call goes straight to the native
 * library with no locking or argument checks, and the EldeVel.HID_Basic wrappers add a
 * cross-process lock around them. GetAllDevicesID holds the only managed logic, turning the native
 * pipe-separated ID list into an array.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace BrisaRen
{
    class _HID_Basic
    {
        /// <summary>
        /// The imports in this class resolve this library name when they are first called. The
        /// private GetAllDevicesID import repeats the same name as its own literal, so changing
        /// this constant does not reach it.
        /// </summary>
        private const string DllPath = "EldeVel.dll";

        #region api
        // Open and Close the device
        [DllImport(DllPath, CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr openMyDevice(ushort VID, ushort PID, ushort MI, ushort COL, ushort deviceNum = 1);
        /// <summary>
        /// As with openMyDevice above, deviceNum defaults to 1. The compiler inserts that value at
        /// every call site that leaves the argument out.
        /// </summary>
        [DllImport(DllPath, CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr openMyDevice_Read(ushort VID, ushort PID, ushort MI, ushort COL, ushort deviceNum = 1);
        [DllImport(DllPath, CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr openMyDevice_Overlapped(ushort VID, ushort PID, ushort MI, ushort COL, ushort deviceNum = 1);
        [DllImport(DllPath, CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int CloseDevice(IntPtr DevHandle);

        // Request a device attribute
        [DllImport(DllPath, CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int GetAttributes(IntPtr DevHandle, ref ushort VID, ref ushort PID, ref ushort REV);

        // Request a feature report
        [DllImport(DllPath, CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int SetFeature(IntPtr DevHandle, byte[] Data, ulong length);
        /// <summary>
        /// Because length is declared ulong, it is marshalled as a 64-bit unsigned integer on every
        /// platform.
        /// </summary>
        [DllImport(DllPath, CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int GetFeature(IntPtr DevHandle, byte[] Data, ulong length);

        // Request a Input/Output/Feature report
        [DllImport(DllPath, CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int GetInputReport(IntPtr DevHandle, byte[] Data, ulong length);
        [DllImport(DllPath, CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int SetOutputReport(IntPtr DevHandle, byte[] Data, ulong length);

        // Read String data from the device
        [DllImport(DllPath, CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int GetManufacturerString(IntPtr DevHandle, byte[] Data, ulong length);
        [DllImport(DllPath, CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int GetProductString(IntPtr DevHandle, byte[] Data, ulong length);
        [DllImport(DllPath, CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int GetSerialNumberString(IntPtr DevHandle, byte[] Data, ulong length);

        // General device I/O
        [DllImport(DllPath, CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int ReadDeviceInput(IntPtr DevHandle, byte[] Data, ulong length);
        [DllImport(DllPath, CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int WriteDeviceOutput(IntPtr DevHandle, byte[] Data, ulong length);
        [DllImport(DllPath, CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int ReadDeviceInput_Overlapped(IntPtr DevHandle, byte[] Data, ulong length);
        [DllImport(DllPath, CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int WriteDeviceOutput_Overlapped(IntPtr DevHandle, byte[] Data, ulong length);

        // added function
        [DllImport(DllPath, CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int IsDeviceConnect(ushort VID, ushort PID, ushort MI, ushort COL);
        [DllImport(DllPath, CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int IsDeviceConnect_Number(ushort VID, ushort PID, ushort MI, ushort COL);
        [DllImport(DllPath, CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int IsDeviceConnect_Number_Cached(ushort VID, ushort PID, ushort MI, ushort COL);
        [DllImport(DllPath, CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int WriteAllDevicesToRegistry();
        /// <summary>
        /// These two imports use CharSet.Unicode rather than Auto, so lpFileName always reaches the
        /// native side as a UTF-16 string whatever the platform default is.
        /// </summary>
        [DllImport(DllPath, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr openMyDeviceByStringID_Read(string lpFileName);
        [DllImport(DllPath, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr openMyDeviceByStringID_Overlapped(string lpFileName);


        // 使用 P/Invoke 引入非托管函數
        [DllImport("EldeVel.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        private static extern int GetAllDevicesID(StringBuilder buffer, int size);
        /// <summary>
        /// Overloads the private import by signature, so callers outside the class only see this
        /// parameterless form.
        /// </summary>
        public static string[] GetAllDevicesID()
        {
            // This capacity is passed to the native call as its size argument.
            int size = 102400;
            StringBuilder buffer = new StringBuilder(size);
            // The native return value serves only as a count. Zero yields an empty array. A
            // negative value makes the array allocation throw OverflowException before any
            // parsing.
            string[] ret_str_list = new string[GetAllDevicesID(buffer, buffer.Capacity)];
            if (ret_str_list.Length == 0) return ret_str_list;
            // For any positive count the result comes from splitting the text, so its length
            // follows the separators, not the returned count. For example "A|B|C" gives three
            // elements, and a trailing '|' adds an empty last element.
            string[] devices = buffer.ToString().Split('|');

            return devices;
        }
        #endregion

    }
}
