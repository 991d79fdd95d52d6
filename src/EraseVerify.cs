/*
 * Reads a disk back from its start up to a given size and counts bytes that are 0x00, 0xFF or any
 * other value, which lets a caller judge the result of an erase. Pruefen opens the device
 * read-only, reads it in 1 MiB blocks, fills a PruefErgebnis with the three counters, reports
 * whole-percent progress and stops on cancellation by throwing OperationCanceledException.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace QuadeTia
{
    /// <summary>
    /// The three counters add up to the bytes actually read, which is less than the requested size
    /// if the device ends early.
    /// </summary>
    internal class PruefErgebnis
    {
        public ulong NullBytes { get; set; }
        public ulong FFBytes { get; set; }
        public ulong AndereBytes { get; set; }
    }

    internal static class EraseVerify
    {
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        /// <summary>
        /// With groesse zero the loop never runs, no progress is reported and an all-zero result is
        /// returned, so the percent division is never reached.
        /// </summary>
        public static PruefErgebnis Pruefen(string device, ulong groesse, Action<int> fortschrittMelden, CancellationToken token)
        {
            using (SafeFileHandle handle = CreateFile(
                device,
                0x80000000, // GENERIC_READ
                0x00000001 | 0x00000002, // FILE_SHARE_READ | FILE_SHARE_WRITE
                IntPtr.Zero,
                3,          // OPEN_EXISTING
                0,
                IntPtr.Zero))
            {
                if (handle.IsInvalid)
                    throw new Exception("Datenträger konnte nicht geöffnet werden.");

                byte[] buffer = new byte[0x100000]; // 1 MiB
                using (FileStream stream = new FileStream(handle, FileAccess.Read, buffer.Length, false))
                {
                    ulong pos = 0;
                    int letzterProzent = -1;
                    PruefErgebnis result = new PruefErgebnis();
                    while (pos < groesse)
                    {
                        token.ThrowIfCancellationRequested();
                        // Caps the last block, so 2.5 MiB is read as 1 MiB, 1 MiB and 0.5 MiB; the
                        // value never exceeds the buffer length, so the int cast is safe.
                        int toRead = (int)Math.Min((ulong)buffer.Length, groesse - pos);
                        int read = stream.Read(buffer, 0, toRead);
                        // A zero read means end of device; counts so far are returned and progress
                        // may stop below 100.
                        if (read == 0)
                            break;

                        // 64-Bit-Prüfung für schnellere Erkennung homogener Blöcke
                        int i = 0;
                        // The bound keeps each 8-byte window inside the data read; with read = 13
                        // one window covers bytes 0 to 7 and the tail loop handles bytes 8 to 12.
                        for (; i <= read - 8; i += 8)
                        {
                            // Byte order does not matter here, because only the all-zero and
                            // all-ones patterns are tested.
                            ulong chunk = BitConverter.ToUInt64(buffer, i);
                            if (chunk == 0x0000000000000000UL)
                                result.NullBytes += 8;
                            else if (chunk == 0xFFFFFFFFFFFFFFFFUL)
                                result.FFBytes += 8;
                            else
                            {
                                // Gemischter Block — byteweise prüfen
                                for (int j = 0; j < 8; j++)
                                {
                                    byte b = buffer[i + j];
                                    if (b == 0x00)
                                        result.NullBytes++;
                                    else if (b == 0xFF)
                                        result.FFBytes++;
                                    else
                                        result.AndereBytes++;
                                }
                            }
                        }
                        // Restliche Bytes
                        for (; i < read; i++)
                        {
                            if (buffer[i] == 0x00)
                                result.NullBytes++;
                            else if (buffer[i] == 0xFF)
                                result.FFBytes++;
                            else
                                result.AndereBytes++;
                        }

                        pos += (ulong)read;

                        // At pos = 3 MiB of groesse = 10 MiB this gives 30; the callback fires
                        // only when the whole percent changes.
                        int prozent = (int)(pos * 100UL / groesse);
                        if (prozent != letzterProzent)
                        {
                            letzterProzent = prozent;
                            fortschrittMelden(prozent);
                        }
                    }

                    return result;
                }
            }
        }
    }
}
