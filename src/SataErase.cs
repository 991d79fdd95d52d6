/*
 * Runs the ATA security erase on one handle as three pass-through commands: set a user password,
 * prepare, then erase with the same password. AtaBefehl packs each command into one buffer, a
 * 48-byte header followed by a 512-byte data sector, that DeviceIoControl uses for input and
 * output alike. The first failing command throws with its name and Win32 error.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace QuadeTia
{
    internal static class SataErase
    {
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(SafeFileHandle hDevice, uint dwIoControlCode, byte[] lpInBuffer, uint nInBufferSize, byte[] lpOutBuffer, uint nOutBufferSize, out uint lpBytesReturned, IntPtr lpOverlapped);

        /// <summary>
        /// Sent with SET PASSWORD and again with ERASE UNIT; if a later step throws, it stays set
        /// on the drive.
        /// </summary>
        private const string Passwort = "QuadeTia";

        // ATA Security Erase: Benutzerpasswort setzen, Löschen vorbereiten, Löschen mit demselben Passwort
        public static void Loeschen(string device)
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

                // The ATA security feature set aborts ERASE UNIT unless ERASE PREPARE came right
                // before it, so nothing may go between these calls.
                AtaBefehl(handle, 0xF1, "SECURITY SET PASSWORD", true);
                AtaBefehl(handle, 0xF3, "SECURITY ERASE PREPARE", false); 
                AtaBefehl(handle, 0xF4, "SECURITY ERASE UNIT", true);
            }
        }

        // ATA_PASS_THROUGH_EX (64 Bit, 48 Bytes), gefolgt von 512 Datenbytes mit dem Passwort
        private static void AtaBefehl(SafeFileHandle handle, byte befehl, string name, bool mitPasswort)
        {
            byte[] puffer = new byte[48 + 512];
            puffer[0] = 48; // Length
            // 0x05 for the two commands that send the password sector, 0x01 for PREPARE, which
            // moves no data.
            puffer[2] = (byte)(mitPasswort ? 0x01 | 0x04 : 0x01); // ATA_FLAGS_DRDY_REQUIRED | ATA_FLAGS_DATA_OUT
            BitConverter.GetBytes(mitPasswort ? 512u : 0u).CopyTo(puffer, 8); // DataTransferLength
            BitConverter.GetBytes(befehl == 0xF4 ? 7200u : 10u).CopyTo(puffer, 12); // TimeOutValue
            puffer[24] = 48; // DataBufferOffset
            // One sector, matching the 512 bytes announced above.
            puffer[41] = (byte)(mitPasswort ? 1 : 0); // Sector Count
            puffer[46] = befehl; // Command
            // The password starts at byte 50, data word 1; the rest of its field stays zero.
            if (mitPasswort)
                Encoding.ASCII.GetBytes(Passwort).CopyTo(puffer, 48 + 2); // Wort 0 = 0: Benutzerpasswort

            // IOCTL_ATA_PASS_THROUGH
            if (!DeviceIoControl(handle, 0x0004D02C, puffer, (uint)puffer.Length, puffer, (uint)puffer.Length, out _, IntPtr.Zero))
                throw new Exception($"{name} fehlgeschlagen. Fehler: {Marshal.GetLastWin32Error()}");
        }
    }
}
