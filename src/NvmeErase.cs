/*
 * Sends one sanitize request with the block erase option through DeviceIoControl and blocks until
 * the driver answers, so progress is reported only as 0 before and 100 after, and there is no
 * token to cancel it.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace QuadeTia
{
    internal static class NvmeErase
    {
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        /// <summary>
        /// A uint[] input marshals the four request fields as 16 contiguous bytes, which is the
        /// size passed with it.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(SafeFileHandle hDevice, uint dwIoControlCode, uint[] lpInBuffer, uint nInBufferSize, IntPtr lpOutBuffer, uint nOutBufferSize, out uint lpBytesReturned, IntPtr lpOverlapped);

        // Sanitize mit Block Erase; kehrt zurück, wenn das Laufwerk fertig ist
        public static void Loeschen(string device, Action<int> fortschrittMelden)
        {
            using (SafeFileHandle handle = CreateFile(
                device,
                0x80000000 | 0x40000000, // GENERIC_READ | GENERIC_WRITE
                0x00000001 | 0x00000002, // FILE_SHARE_READ | FILE_SHARE_WRITE
                IntPtr.Zero,
                3,          // OPEN_EXISTING
                0,
                IntPtr.Zero))
            {
                if (handle.IsInvalid)
                    throw new Exception("Datenträger konnte nicht geöffnet werden.");

                // In the request below, Version and Size are both 16, the byte length of the four
                // fields, and TimeoutInSeconds 3600 allows one hour.
                fortschrittMelden(0);

                // STORAGE_REINITIALIZE_MEDIA: Version, Size, TimeoutInSeconds, SanitizeOption (1 = Block Erase)
                uint[] eingabe = { 16, 16, 3600, 1 };

                // IOCTL_STORAGE_REINITIALIZE_MEDIA
                if (!DeviceIoControl(handle, 0x002D9640, eingabe, 16, IntPtr.Zero, 0, out _, IntPtr.Zero))
                    throw new Exception($"NVMe Block Erase fehlgeschlagen. Fehler: {Marshal.GetLastWin32Error()}");

                // Reached only when the call returned true; on false, SetLastError = true makes
                // the Win32 error code available for the message.
                fortschrittMelden(100);
            }
        }
    }
}
