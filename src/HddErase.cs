/*
 * Writes one zero-filled 1 MiB buffer repeatedly through a FileStream on a raw device handle until
 * groesse bytes are covered, checking the token before each chunk and reporting whole percentages
 * only when they change.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace QuadeTia
{
    internal static class HddErase
    {
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        // Überschreibt die ersten groesse Bytes des Datenträgers mit Nullen
        public static void Loeschen(string device, ulong groesse, Action<int> fortschrittMelden, CancellationToken token)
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

                byte[] buffer = new byte[0x100000]; // 1 MiB Nullen
                using (FileStream stream = new FileStream(handle, FileAccess.ReadWrite, buffer.Length, false))
                {
                    ulong pos = 0;
                    int letzterProzent = -1;
                    // With groesse 0 nothing is written or reported, and the division below never
                    // runs.
                    while (pos < groesse)
                    {
                        // A cancel stops before the next chunk; bytes already written stay zeroed.
                        token.ThrowIfCancellationRequested();
                        // The last chunk shrinks to what is left: groesse 1,048,589 gives writes
                        // of 1,048,576 and 13 bytes.
                        int toWrite = (int)Math.Min((ulong)buffer.Length, groesse - pos);
                        stream.Write(buffer, 0, toWrite);
                        pos += (ulong)toWrite;

                        // Truncated: after the first chunk above, 104,857,600 / 1,048,589 gives
                        // 99, after the second 100.
                        int prozent = (int)(pos * 100UL / groesse);
                        if (prozent != letzterProzent)
                        {
                            letzterProzent = prozent;
                            fortschrittMelden(prozent);
                        }
                    }
                }
            }
        }
    }
}
