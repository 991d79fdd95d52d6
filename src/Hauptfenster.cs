/*
 * Lists the physical disks WMI reports, with sizes from a length query on each device, and runs
 * the chosen erase or check on the selected row, one button per action. Each job runs on a worker
 * thread while laeuft blocks a second one; a fresh CancellationTokenSource per run is what
 * Abbrechen cancels, and the list is read again afterwards.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

namespace QuadeTia
{
    internal class Hauptfenster : Form
    {
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(SafeFileHandle hDevice, uint dwIoControlCode, IntPtr lpInBuffer, uint nInBufferSize, ref ulong lpOutBuffer, uint nOutBufferSize, out uint lpBytesReturned, IntPtr lpOverlapped);

        private readonly ListBox liste = new ListBox { Dock = DockStyle.Fill };
        private readonly ProgressBar fortschritt = new ProgressBar { Dock = DockStyle.Bottom };
        private readonly FlowLayoutPanel knoepfe = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        /// <summary>
        /// Parallel to liste.Items: both are cleared and appended together, so SelectedIndex
        /// indexes this list directly.
        /// </summary>
        private readonly List<(string device, ulong groesse)> datentraeger = new List<(string, ulong)>();
        /// <summary>
        /// Passed to the three erase jobs; a rescan leaves it unchanged unless some disk matches.
        /// </summary>
        private string systemDisk = "";
        private CancellationTokenSource abbruch = new CancellationTokenSource();
        /// <summary>
        /// Touched only on the UI thread, before and after the await, so it needs no lock.
        /// </summary>
        private bool laeuft;

        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new Hauptfenster());
        }

        public Hauptfenster()
        {
            Text = "QuadeTia";
            Width = 640;
            Controls.Add(liste);
            Controls.Add(fortschritt);
            Controls.Add(knoepfe);

            // Of the erase jobs, only Überschreiben passes size and token; the NVMe and SATA jobs
            // get no token, so Abbrechen cannot stop them once started.
            Knopf("Überschreiben", (device, groesse, fortschrittMelden, token) => Erase.Loeschen(device, systemDisk, groesse, fortschrittMelden, token));
            Knopf("NVMe Block Erase", (device, groesse, fortschrittMelden, token) => Erase.NvmeLoeschen(device, systemDisk, fortschrittMelden));
            Knopf("SATA Secure Erase", (device, groesse, fortschrittMelden, token) => Erase.SataLoeschen(device, systemDisk));
            Knopf("Prüfen", (device, groesse, fortschrittMelden, token) =>
            {
                PruefErgebnis ergebnis = EraseVerify.Pruefen(device, groesse, fortschrittMelden, token);
                MessageBox.Show($"0x00: {ergebnis.NullBytes}\n0xFF: {ergebnis.FFBytes}\nAndere: {ergebnis.AndereBytes}", "Prüfen");
            });

            Button abbrechen = new Button { Text = "Abbrechen", AutoSize = true };
            abbrechen.Click += (s, e) => abbruch.Cancel();
            knoepfe.Controls.Add(abbrechen);

            DatentraegerLesen();
        }

        // Liest die Datenträger und ermittelt den Systemdatenträger (der mit %SystemDrive%)
        private void DatentraegerLesen()
        {
            datentraeger.Clear();
            liste.Items.Clear();
            using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive"))
            {
                foreach (ManagementObject drive in searcher.Get())
                {
                    string device = drive["DeviceID"].ToString();
                    // Passed by ref below, so the length query replaces this WMI value in place.
                    ulong groesse = Convert.ToUInt64(drive["Size"]);
                    // Size zählt nur ganze Zylinder; IOCTL_DISK_GET_LENGTH_INFO liefert die ganze Größe
                    using (SafeFileHandle handle = CreateFile(device, 0x80000000, 0x00000001 | 0x00000002, IntPtr.Zero, 3, 0, IntPtr.Zero))
                        DeviceIoControl(handle, 0x0007405C, IntPtr.Zero, 0, ref groesse, 8, out _, IntPtr.Zero);
                    // If several disks match the SystemDrive value, the last one enumerated wins.
                    if (Erase.LaufwerkeErmitteln(device).Contains(Environment.GetEnvironmentVariable("SystemDrive")))
                        systemDisk = device;
                    datentraeger.Add((device, groesse));
                    // Truncated to whole MiB: 1,073,741,837 bytes shows as 1024 MiB.
                    liste.Items.Add($"{device}    {groesse / 1048576} MiB");
                }
            }
        }

        // Knopf, der den Auftrag für den gewählten Datenträger außerhalb des UI-Threads ausführt
        private void Knopf(string text, Action<string, ulong, Action<int>, CancellationToken> auftrag)
        {
            Button knopf = new Button { Text = text, AutoSize = true };
            knopf.Click += async (s, e) =>
            {
                // SelectedIndex is -1 with no row chosen; a click during a running job is dropped,
                // not queued.
                if (liste.SelectedIndex < 0 || laeuft)
                    return;

                // Copied before the job because the rescan at the end rebuilds datentraeger and
                // the list.
                var (device, groesse) = datentraeger[liste.SelectedIndex];
                // Created on the UI thread, Progress posts each Report back there, so jobs report
                // from the worker thread without touching the control.
                IProgress<int> progress = new Progress<int>(prozent => fortschritt.Value = prozent);
                laeuft = true;
                abbruch = new CancellationTokenSource();
                CancellationToken token = abbruch.Token;
                try
                {
                    await Task.Run(() => auftrag(device, groesse, progress.Report, token));
                }
                catch (OperationCanceledException)
                {
                    // Must stay ahead of the Exception catch, since OperationCanceledException
                    // derives from Exception.
                    MessageBox.Show("Abgebrochen.");
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
                // Reached after success and after either catch; the rescan updates sizes and
                // systemDisk but clears the selection.
                laeuft = false;
                DatentraegerLesen();
            };
            knoepfe.Controls.Add(knopf);
        }
    }
}
