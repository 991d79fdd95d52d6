/*
 * Checks the erase and verify methods against temporary files passed as device paths: each erase
 * must leave only zero bytes, the verifier must count zero, 0xFF and other bytes, and a cancelled
 * token or a missing path must make the methods throw.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using QuadeTia;
using Xunit;

public class EraseTests
{
    private static string Datentraeger(int groesse)
    {
        byte[] daten = new byte[groesse];
        // Seed 1 gives the same random bytes on every run, so a skipped overwrite shows as nonzero
        // bytes.
        new Random(1).NextBytes(daten);
        string pfad = Path.GetTempFileName();
        File.WriteAllBytes(pfad, daten);
        return pfad;
    }

    [Fact]
    public void UeberschreibenHinterlaesstNurNullen()
    {
        // One full 1 MiB chunk plus a 13-byte tail, so the shortened last write runs and the final
        // progress must be 100.
        const int groesse = 0x100000 + 13;
        string device = Datentraeger(groesse);
        int letzterProzent = -1;
        HddErase.Loeschen(device, groesse, p => letzterProzent = p, CancellationToken.None);
        PruefErgebnis ergebnis = EraseVerify.Pruefen(device, groesse, p => { }, CancellationToken.None);
        Assert.Equal((ulong)groesse, ergebnis.NullBytes);
        Assert.Equal(100, letzterProzent);
    }

    [Fact]
    public void PruefenZaehltNullFfUndAndereBytes()
    {
        // 8 Nullen, 8 x 0xFF, gemischter Block (2 Nullen, 3 x 0xFF, 3 andere), Rest von 3 Bytes
        byte[] daten = new byte[8].Concat(Enumerable.Repeat((byte)0xFF, 8))
            .Concat(new byte[] { 0, 0xFF, 1, 0, 0xFF, 2, 0xFF, 3 }).Concat(new byte[] { 0, 0xFF, 7 }).ToArray();
        string device = Path.GetTempFileName();
        File.WriteAllBytes(device, daten);
        PruefErgebnis ergebnis = EraseVerify.Pruefen(device, (ulong)daten.Length, p => { }, CancellationToken.None);
        // Sum of the pieces above: 8 + 2 + 1 = 11 zeros, 8 + 3 + 1 = 12 0xFF, 3 + 1 = 4 others.
        Assert.Equal(new ulong[] { 11, 12, 4 }, new[] { ergebnis.NullBytes, ergebnis.FFBytes, ergebnis.AndereBytes });
    }

    [Fact]
    public void NvmeBlockEraseHinterlaesstNurNullen()
    {
        string device = Datentraeger(5000);
        NvmeErase.Loeschen(device, p => { });
        Assert.All(File.ReadAllBytes(device), b => Assert.Equal(0, b));
    }

    [Fact]
    public void SataSecureEraseHinterlaesstNurNullen()
    {
        string device = Datentraeger(5000);
        SataErase.Loeschen(device);
        Assert.All(File.ReadAllBytes(device), b => Assert.Equal(0, b));
    }

    [Fact]
    public void AbbruchUndFehlenderDatentraegerWerfen()
    {
        string device = Datentraeger(100);
        // A token created already cancelled, so both calls must throw OperationCanceledException.
        CancellationToken abgebrochen = new CancellationToken(true);
        Assert.Throws<OperationCanceledException>(() => HddErase.Loeschen(device, 100, p => { }, abgebrochen));
        Assert.Throws<OperationCanceledException>(() => EraseVerify.Pruefen(device, 100, p => { }, abgebrochen));
        // Assert.Throws<Exception> requires exactly Exception, not a subclass, so each method must
        // raise the plain Exception with this message.
        string fehlt = device + ".fehlt";
        foreach (Action auftrag in new Action[] {
            () => HddErase.Loeschen(fehlt, 100, p => { }, CancellationToken.None),
            () => NvmeErase.Loeschen(fehlt, p => { }),
            () => SataErase.Loeschen(fehlt),
            () => EraseVerify.Pruefen(fehlt, 100, p => { }, CancellationToken.None) })
            Assert.Equal("Datenträger konnte nicht geöffnet werden.", Assert.Throws<Exception>(auftrag).Message);
    }
}
