/*
 * Declares the kernel32 calls and constants needed to open a USB printer by device path, write to
 * it, read from it with overlapped I/O and a wait event, and send it the IOCTL that returns its
 * IEEE 1284 ID. Every import sets SetLastError, so the failure code can be read with
 * Marshal.GetLastWin32Error straight after the call.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Driver.Utility
{
    //kernel32 设备读写
    public static class Win32API
    {
        //CreateFile 失败时的返回值
        public static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        /// <summary>
        /// These are the Win32 values: 0x40 is FILE_ATTRIBUTE_DEVICE and 0x40000000 is
        /// FILE_FLAG_OVERLAPPED. A handle needs FILE_FLAG_OVERLAPPED for a ReadFile given an
        /// OVERLAPPED structure to return before the read completes.
        /// </summary>
        [Flags]
        public enum EFileAttributes : uint
        {
            Device = 0x40,
            Overlapped = 0x40000000
        }

        //usbprint.h 的 IOCTL 命令号
        public enum IOCTL_USBPRINT_COMMAND
        {
            GET_1284_ID = 13
        }

        /// <summary>
        /// CTL_CODE(FILE_DEVICE_UNKNOWN, command, METHOD_BUFFERED, FILE_ANY_ACCESS)
        /// </summary>
        public static uint IOCTL_COMMAND(IOCTL_USBPRINT_COMMAND command)
        {
            // The device type 0x22 goes in bits 16 and up and the command in bits 2 and up, with
            // method and access zero. For GET_1284_ID, 13 << 2 = 0x34, which gives 0x220034.
            return (0x22u << 16) | ((uint)command << 2);
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr CreateFile(string fileName,
            System.IO.FileAccess access,
            System.IO.FileShare share,
            IntPtr securityAttributes,
            System.IO.FileMode creationDisposition,
            EFileAttributes flagsAndAttributes,
            IntPtr templateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool WriteFile(IntPtr hFile, byte[] buffer, int numberOfBytesToWrite,
            out int numberOfBytesWritten, IntPtr overlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool ReadFile(IntPtr hFile, byte[] buffer, int numberOfBytesToRead,
            out int numberOfBytesRead, ref NativeOverlapped overlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool DeviceIoControl(IntPtr hDevice, uint ioControlCode,
            byte[] inBuffer, int inBufferSize, byte[] outBuffer, int outBufferSize,
            out uint bytesReturned, IntPtr overlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetOverlappedResult(IntPtr hFile, ref NativeOverlapped overlapped,
            out int numberOfBytesTransferred, bool wait);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CancelIo(IntPtr hFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr CreateEvent(IntPtr eventAttributes, bool manualReset, bool initialState, string name);

        /// <summary>
        /// Returns 0 when the handle is signalled and 0x102 when the timeout passes first.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr handle);
    }
}
