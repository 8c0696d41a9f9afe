using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using FTD2XX_NET;
using Xunit;

// MercuryUSB's state is static, so the tests run one at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/* Through MercuryUSB's public methods, as the window calls them, against the stand-in board */
public class MercuryUSBTests : IDisposable
{
    private MercuryUSB mercury = new MercuryUSB();

    public MercuryUSBTests()
    {
        Board.PlugIn("ME1A");
        mercury.init();
    }

    public void Dispose()
    {
        mercury.heartbeat.Stop();
        if (mercury.connected) Run(mercury.Disconnect, "Disconnected.");
    }

    // Starts a job and waits, as the window does, until the console shows `last` and busy is 0.
    // Returns what the job printed.
    private string Run(Action job, string last)
    {
        int start = mercury.console.Length;
        Stopwatch waited = Stopwatch.StartNew();
        job();
        while (!mercury.console.Substring(start).Contains(last) || mercury.busy != 0)
        {
            Assert.True(waited.Elapsed.TotalSeconds < 20, "Waited for: " + last + "\n" + mercury.console.Substring(start));
            Thread.Sleep(10);
        }
        return mercury.console.Substring(start);
    }

    private string WriteFile(int length)
    {
        byte[] bytes = new byte[length];
        new Random(length).NextBytes(bytes);
        string path = Path.GetTempFileName();
        File.WriteAllBytes(path, bytes);
        return path;
    }

    private void Connect()
    {
        Run(() => mercury.Connect(false, 0), "Connected to board");
        Assert.True(mercury.connected);
    }

    [Fact]
    public void ConnectsIdentifiesFlashAndReadsVersion()
    {
        Connect();
        Assert.Contains("2Mbit Flash chip detected (ME1A)", Run(mercury.FlashIdentify, "detected"));
        Run(() => mercury.RegisterRead(0x00), "<= FPGA address");
        Assert.Equal(unchecked((int)0xAFFE0001), mercury.dataread);
    }

    [Fact]
    public void WritesRegisterAndReadsItBackWithHexAddress()
    {
        Connect();
        Assert.Contains("Wrote 0xDEADBEEF => FPGA address 0x1A", Run(() => mercury.RegisterWrite(0x1A, unchecked((int)0xDEADBEEF)), "=> FPGA"));
        Assert.Contains("Read 0xDEADBEEF <= FPGA address 0x1A", Run(() => mercury.RegisterRead(0x1A), "<= FPGA"));
        Assert.Equal(unchecked((int)0xDEADBEEF), mercury.dataread);
    }

    // The flash starts all zeros, so only erased pages take the file. The last page is filled out
    // with zeros, the rest of the last sector is erased and the next sector untouched.
    [Theory]
    [InlineData("ME1A", 300, "300 pages (3 sectors)", 384)]
    [InlineData("ME1B", 1030, "1030 pages (5 sectors)", 1280)]     // pages past 1023 on 8 Mbit
    public void WritesBitstreamIntoErasedSectors(string board, int pages, string sizing, int sectors_end)
    {
        Board.PlugIn(board);
        Array.Clear(Board.Flash, 0, Board.Flash.Length);
        string path = WriteFile(pages * 264 - 100);
        Connect();
        string printed = Run(() => mercury.FlashWriteBitstream(path), "Time elapsed");
        Assert.Contains(sizing, printed);
        Assert.Contains("Flash write complete.", printed);
        Assert.Equal(File.ReadAllBytes(path), Board.Flash.Take(pages * 264 - 100));
        Assert.True(Board.Flash.Skip(pages * 264 - 100).Take(100).All(b => b == 0x00));
        Assert.True(Board.Flash.Skip(pages * 264).Take((sectors_end - pages) * 264).All(b => b == 0xFF));
        Assert.Equal(0x00, Board.Flash[sectors_end * 264]);
    }

    [Fact]
    public void RefusesMissingOrTooBigFileAndUnknownFlash()
    {
        Board.PlugIn("ME1B");
        byte[] before = (byte[])Board.Flash.Clone();
        Connect();
        Assert.Contains("File Error", Run(() => mercury.FlashWriteBitstream("/no/such/file.bit"), "Flash write failed."));
        string path = WriteFile(4096 * 264 + 1);
        Assert.Contains("Bitfile too big! (> 1081344 Bytes)", Run(() => mercury.FlashWriteBitstream(path), "Flash write failed."));
        Assert.Equal(before, Board.Flash);
        Board.FlashID[1] = 0x24;
        Run(mercury.FlashChipErase, "Flash ID wrong (ManufID=31, DevID=36)");
        Assert.Equal(before, Board.Flash);
    }
}
