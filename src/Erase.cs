/*
 * Wipes a whole physical disk after user confirmation. The three public entry points share one
 * sequence: refuse the system disk, ask Yes/No, find the disk's drive letters through WMI, lock
 * and dismount each of those volumes, run the device-specific erase, then close the volume handles
 * and have diskpart rescan. The handles in the locks list must stay open while the erase runs,
 * because a volume lock lasts only as long as its handle. If any volume cannot be locked, the
 * handles taken so far are disposed and nothing is erased. Exceptions from the erase step pass to
 * the caller after the finally block has closed every handle, and no rescan follows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

namespace QuadeTia;

internal class DiskPruefung
{
}

internal static class Erase
{
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    private static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle hDevice, uint dwIoControlCode, IntPtr lpInBuffer, uint nInBufferSize, IntPtr lpOutBuffer, uint nOutBufferSize, out uint lpBytesReturned, IntPtr lpOverlapped);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    private static extern bool DeleteVolumeMountPoint(string lpszVolumeMountPoint);

    /// <summary>
    /// Size, progress callback and token are only handed on to HddErase.Loeschen; this method never
    /// checks the token itself.
    /// </summary>
    public static bool Loeschen(string device, string systemDisk, ulong groesse, Action<int> fortschrittMelden, System.Threading.CancellationToken token)
    {
        // The comparison is ordinal and case-insensitive, so the guard only matches when device
        // and systemDisk use the same path form.
        if (device.Equals(systemDisk, StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show("Der Systemdatenträger darf nicht gelöscht werden.");
            return false;
        }

        // Button2 makes No the default button, so pressing Enter cancels.
        DialogResult result = MessageBox.Show(
            $"Datenträger {device} wirklich vollständig löschen?\n\nAlle Daten werden unwiederbringlich gelöscht.",
            "Datenträger löschen",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2);

        if (result != DialogResult.Yes)
            return false;

        // Alle Laufwerksbuchstaben des Datenträgers ermitteln
        List<string> laufwerke = LaufwerkeErmitteln(device);

        // Alle Laufwerke sperren (hält Handle bis zum Löschen offen)
        List<SafeFileHandle> locks = new List<SafeFileHandle>();
        // For a disk with no lettered volumes the list is empty, nothing gets locked and the erase
        // starts straight away.
        foreach (string l in laufwerke)
        {
            SafeFileHandle? handle = VolumeSperren(l);
            if (handle is null)
            {
                MessageBox.Show($"Sperren von {l} fehlgeschlagen.");
                // Rolls back the locks already taken so no volume stays locked after an aborted
                // run.
                foreach (SafeFileHandle h in locks) h.Dispose();
                return false;
            }
            locks.Add(handle);
        }

        // Disk überschreiben — Laufwerke erst nach Schreiben freigeben
        try
        {
            // Drive letters are removed only if this call returns normally.
            HddErase.Loeschen(device, groesse, fortschrittMelden, token);

            // Laufwerksbuchstaben entfernen
            foreach (string l in laufwerke)
                LaufwerksbuchstabeEntfernen(l);
        }
        finally
        {
            foreach (SafeFileHandle h in locks)
                h.Dispose();
        }

        // Reached only after a completed erase; it blocks until diskpart exits.
        DatentraegerNeuEinlesen();

        return true;
    }

    // Gibt alle Laufwerksbuchstaben eines physischen Datenträgers zurück
    internal static List<string> LaufwerkeErmitteln(string device)
    {
        List<string> laufwerke = new List<string>();

        using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive"))
        {
            foreach (ManagementObject drive in searcher.Get())
            {
                // A missing DeviceID makes the comparison false, so that drive is skipped.
                if (!device.Equals(drive["DeviceID"]?.ToString(), StringComparison.OrdinalIgnoreCase))
                    continue;

                // Walks disk, then partitions, then logical disks, giving one entry per lettered
                // volume in WMI enumeration order.
                foreach (ManagementBaseObject partition in drive.GetRelated("Win32_DiskPartition"))
                {
                    foreach (ManagementBaseObject logical in ((ManagementObject)partition).GetRelated("Win32_LogicalDisk"))
                    {
                        // For a logical disk this is the letter with colon, such as "E:", which
                        // VolumeSperren and LaufwerksbuchstabeEntfernen extend into a device path
                        // or mount point.
                        string? letter = logical["DeviceID"]?.ToString();
                        if (!string.IsNullOrEmpty(letter))
                            laufwerke.Add(letter);
                    }
                }
            }
        }

        return laufwerke;
    }

    // Öffnet Laufwerk, sperrt es im Kernel und hängt es aus.
    // Gibt null wenn Sperren fehlschlägt.
    private static SafeFileHandle? VolumeSperren(string laufwerk)
    {
        // The \\.\ prefix opens the volume device rather than its root folder; sharing read and
        // write lets the open succeed while others still hold handles, and the lock below then
        // enforces exclusive access.
        SafeFileHandle handle = CreateFile(
            @"\\.\" + laufwerk,
            0x80000000 | 0x40000000, //GENERIC_READ | GENERIC_WRITE
            0x00000001 | 0x00000002, //SHARE_READ | SHARE_WRITE
            IntPtr.Zero,
            3,  //OPEN_EXISTING
            0,
            IntPtr.Zero);

        if (handle.IsInvalid)
        {
            handle.Dispose();
            return null;
        }

        // FSCTL_LOCK_VOLUME
        bool ok = DeviceIoControl(handle, 0x00090018,
            IntPtr.Zero, 0, IntPtr.Zero, 0, out _, IntPtr.Zero);

        // Locking fails while other handles on the volume have files open; closing the handle here
        // means the caller gets null, never a half-prepared volume.
        if (!ok)
        {
            handle.Dispose();
            return null;
        }

        // FSCTL_DISMOUNT_VOLUME
        ok = DeviceIoControl(handle, 0x00090020,
            IntPtr.Zero, 0, IntPtr.Zero, 0, out _, IntPtr.Zero);

        // After dismounting, the file system lets go of the volume while this handle stays valid
        // and keeps the lock.
        if (!ok)
        {
            handle.Dispose();
            return null;
        }

        // The caller owns the handle and releases the lock by disposing it.
        return handle;
    }

    private static void LaufwerksbuchstabeEntfernen(string laufwerk)
    {
        // DeleteVolumeMountPoint expects a trailing backslash, so "E:" becomes "E:\".
        string mountPoint = laufwerk + @"\";
        // A failure is only shown to the user and not returned, so the caller still treats the
        // erase as done.
        if (!DeleteVolumeMountPoint(mountPoint))
        {
            int error = Marshal.GetLastWin32Error();
            MessageBox.Show($"Laufwerksbuchstabe {laufwerk} konnte nicht entfernt werden. Fehler: {error}");
        }
    }

    // Diskpart über Skript-Datei statt stdin ausführen
    public static void DatentraegerNeuEinlesen()
    {
        // GetTempFileName creates an empty, uniquely named file that is then filled with the two
        // diskpart commands.
        string scriptPath = Path.GetTempFileName();
        File.WriteAllText(scriptPath, "rescan\r\nexit\r\n");

        ProcessStartInfo psi = new ProcessStartInfo
        {
            FileName = "diskpart.exe",
            Arguments = $"/s \"{scriptPath}\"",
            UseShellExecute = false,
            CreateNoWindow = true
        };

        // If Process.Start returns null there is nothing to wait for, and the script file is still
        // deleted.
        using (Process? proc = Process.Start(psi))
        {
            proc?.WaitForExit();
            File.Delete(scriptPath);
        }
    }
    /// <summary>
    /// Same sequence as Loeschen, but NvmeErase.Loeschen takes no size and no cancellation token.
    /// </summary>
    public static bool NvmeLoeschen(string device, string systemDisk, Action<int> fortschrittMelden)
    {
        if (device.Equals(systemDisk, StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show("Der Systemdatenträger darf nicht gelöscht werden.");
            return false;
        }

        DialogResult result = MessageBox.Show(
            $"NVMe {device} wirklich vollständig löschen?\n\nBlock Erase löscht alle Daten unwiederbringlich.",
            "NVMe löschen",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2);

        if (result != DialogResult.Yes)
            return false;

        // Laufwerke sperren
        List<string> laufwerke = LaufwerkeErmitteln(device);
        List<SafeFileHandle> locks = new List<SafeFileHandle>();
        foreach (string l in laufwerke)
        {
            SafeFileHandle? handle = VolumeSperren(l);
            if (handle is null)
            {
                MessageBox.Show($"Sperren von {l} fehlgeschlagen.");
                foreach (SafeFileHandle h in locks) h.Dispose();
                return false;
            }
            locks.Add(handle);
        }

        try
        {
            NvmeErase.Loeschen(device, fortschrittMelden);

            foreach (string l in laufwerke)
                LaufwerksbuchstabeEntfernen(l);
        }
        finally
        {
            foreach (SafeFileHandle h in locks)
                h.Dispose();
        }

        DatentraegerNeuEinlesen();
        return true;
    }

    /// <summary>
    /// Returns nothing, so a refusal, a failed lock and a completed erase look the same to the
    /// caller; unlike the other two paths it leaves drive letters in place and only rescans.
    /// </summary>
    public static void SataLoeschen(string device, string systemDisk)
    {
        if (device.Equals(systemDisk, StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show("Der Systemdatenträger darf nicht gelöscht werden.");
            return;
        }

        DialogResult result = MessageBox.Show(
            $"SATA SSD {device} wirklich vollständig löschen?\n\nAlle Daten werden unwiederbringlich gelöscht.",
            "SATA SSD löschen",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2);

        if (result != DialogResult.Yes)
            return;

        // Laufwerke sperren
        List<string> laufwerke = LaufwerkeErmitteln(device);
        List<SafeFileHandle> locks = new List<SafeFileHandle>();
        foreach (string l in laufwerke)
        {
            SafeFileHandle? handle = VolumeSperren(l);
            if (handle is null)
            {
                MessageBox.Show($"Sperren von {l} fehlgeschlagen.");
                foreach (SafeFileHandle h in locks) h.Dispose();
                return;
            }
            locks.Add(handle);
        }

        try
        {
            SataErase.Loeschen(device);
        }
        finally
        {
            foreach (SafeFileHandle h in locks)
                h.Dispose();
        }

        DatentraegerNeuEinlesen();
    }
}
