/*
 * Tests MercuryUSB by calling its public methods the way the window's buttons do, with Board
 * plugged in as the device, and checks both the console text and Board's state. The constructor
 * plugs in an ME1A board, copies the console into `shown` whenever PropertyChanged reports it,
 * then calls init. Run starts a job and polls `shown` and busy until the job's final message
 * appears. Dispose disconnects, so each test starts unconnected. Individual tests switch the board
 * type or change Board's fields before connecting.
 */
using System;
using System.ComponentModel;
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
    /// <summary>
    /// xUnit creates a new class instance for every test, so each test gets a fresh MercuryUSB and
    /// handler.
    /// </summary>
    private MercuryUSB mercury = new MercuryUSB();
    /// <summary>
    /// Written by MercuryUSB's threads through the handler and polled by Run on the test thread, so
    /// it is volatile.
    /// </summary>
    private volatile string shown = "";

    // As the window does, the console is read when PropertyChanged tells of it, on the thread
    // that wrote it: MercuryUSB's console is not safe to read while a job writes it.
    public MercuryUSBTests()
    {
        // Every test starts with an ME1A board; tests needing another call PlugIn again.
        Board.PlugIn("ME1A");
        mercury.PropertyChanged += delegate (object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "console") shown = mercury.console;
        };
        mercury.init();
    }

    public void Dispose()
    {
        mercury.heartbeat.Stop();
        // Disconnects only when connected, so tests that end unconnected do not print "Already
        // Disconnected!".
        if (mercury.connected) Run(mercury.Disconnect, "Disconnected.");
    }

    // Starts a job and waits, as the window does, until the console shows `last` and busy is 0.
    // Returns what the job printed.
    private string Run(Action job, string last)
    {
        // The length is taken before the job starts, so only text the job prints is searched and
        // returned.
        int start = shown.Length;
        Stopwatch waited = Stopwatch.StartNew();
        job();
        // Waits for both the message and busy back at 0; output alone could appear before the job
        // finishes.
        while (!shown.Substring(start).Contains(last) || mercury.busy != 0)
        {
            // Fails after 20 seconds and reports what the job printed up to then.
            Assert.True(waited.Elapsed.TotalSeconds < 20, "Waited for: " + last + "\n" + shown.Substring(start));
            Thread.Sleep(10);
        }
        return shown.Substring(start);
    }

    private string WriteFile(int length)
    {
        byte[] bytes = new byte[length];
        // Seeding with the length gives the same bytes on every run for a given size, and the path
        // is named by length so different sizes do not overwrite each other.
        new Random(length).NextBytes(bytes);
        string path = Path.Combine(Path.GetTempPath(), "mercury-test-" + length + ".bit");
        File.WriteAllBytes(path, bytes);
        return path;
    }

    private void Connect()
    {
        Run(() => mercury.Connect(false, 0), "Connected to board");
        Assert.True(mercury.connected);
    }

    [Theory]
    [InlineData("ME1A", "2Mbit Flash chip detected (ME1A)")]
    [InlineData("ME1B", "8Mbit Flash chip detected (ME1B)")]
    public void ConnectsIdentifiesFlashAndReadsVersion(string board, string detected)
    {
        Board.PlugIn(board);
        Connect();
        Assert.Contains(detected, Run(mercury.FlashIdentify, "detected"));
        Run(() => mercury.RegisterRead(0x00), "<= FPGA address");
        Assert.Equal(unchecked((int)0xAFFE0001), mercury.dataread);
    }

    [Fact]
    public void ConnectsByDescriptionAndByIndexAndDisconnects()
    {
        Connect();
        Run(mercury.Disconnect, "Disconnected.");
        Assert.False(mercury.connected);
        // Index 0 is the only device listed, which a second connect by index reaches after the
        // first connection was closed.
        Assert.Contains("serial number is ME000001.", Run(() => mercury.Connect(true, 0), "Connected to board"));
        Assert.True(mercury.connected);
    }

    [Fact]
    public void RefusesSecondConnectDisconnectAndMissingDevice()
    {
        Run(mercury.Disconnect, "Already Disconnected!");
        // With one device listed, index 1 finds nothing, so connecting fails and connected stays
        // false.
        Run(() => mercury.Connect(true, 1), "Unable to connect.");
        Assert.False(mercury.connected);
        Connect();
        Run(() => mercury.Connect(false, 0), "Already Connected!");
    }

    [Fact]
    public void ListsDevices()
    {
        string printed = Run(mercury.ListDevices, "Description: Mercury FPGA");
        Assert.Contains("Number of FTDI devices: 1", printed);
        Assert.Contains("Serial Number: ME000001", printed);
    }

    [Fact]
    public void LosesConnectionWhenCableIsPulled()
    {
        Connect();
        Board.PluggedIn = false;
        // The job is empty; the test only waits for the message MercuryUSB prints after
        // Board.PluggedIn becomes false.
        Run(() => { }, "Connection lost.");
        Assert.False(mercury.connected);
    }

    [Fact]
    public void WritesEepromThatTheBoardIsFoundBy()
    {
        // Gives the board a different description; it is then reached by index, and after
        // WriteEEPROM the connect with false finds it again, now reporting serial 1234.
        Board.Description = "FT232R USB UART";
        Run(() => mercury.Connect(true, 0), "Connected to board");
        Assert.True(mercury.WriteEEPROM(1234));
        Run(mercury.Disconnect, "Disconnected.");
        Assert.Contains("serial number is 1234.", Run(() => mercury.Connect(false, 0), "Connected to board"));
    }

    [Fact]
    public void ErasesFlash()
    {
        // Zeroing the flash first makes the erase visible as every byte becoming 0xFF.
        Array.Clear(Board.Flash, 0, Board.Flash.Length);
        Connect();
        Run(mercury.FlashChipErase, "Flash erase successful.");
        Assert.True(Board.Flash.All(b => b == 0xFF));
    }

    [Fact]
    public void SetsPins()
    {
        Connect();
        mercury.SetPins(0x2A);
        // Polls Board.Pins for up to 200 × 10 ms, since no console message is awaited here.
        for (int i = 0; i < 200 && Board.Pins != 0x2A; i++) Thread.Sleep(10);
        Assert.Equal(0x2A, Board.Pins);
    }

    [Fact]
    public void PassesLoopbackTest()
    {
        Connect();
        string printed = Run(mercury.TestLoopback, "101010101010101 (pins 29:15 <= pins 14:0)  PASS");
        // Splitting on "PASS" gives one more piece than there are matches, so this counts exactly
        // 9 passes.
        Assert.Equal(9, printed.Split("PASS").Length - 1);
        Assert.DoesNotContain("FAIL", printed);
    }

    [Fact]
    public void ConvertsHexToBinary()
    {
        // Each bit of the byte becomes one digit: 0xA5 gives the 8 digits 10100101.
        Assert.Equal("10100101", mercury.HexToBinary(0xA5));
    }

    [Fact]
    public void WritesRegisterAndReadsItBackWithHexAddress()
    {
        Connect();
        // 0xDEADBEEF is above int.MaxValue, so it is written as a negative int through an
        // unchecked cast.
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
        // For ME1A: 300 × 264 − 100 = 79100 bytes, which ends 100 bytes short of the 300th page.
        string path = WriteFile(pages * 264 - 100);
        Connect();
        string printed = Run(() => mercury.FlashWriteBitstream(path), "Time elapsed");
        Assert.Contains(sizing, printed);
        Assert.Contains("Flash write complete.", printed);
        Assert.Equal(File.ReadAllBytes(path), Board.Flash.Take(pages * 264 - 100));
        Assert.True(Board.Flash.Skip(pages * 264 - 100).Take(100).All(b => b == 0x00));
        // Pages 300 to 383 must have been erased and left at 0xFF; 384 pages over 3 sectors gives
        // 128 pages each on ME1A, while 1280 over 5 gives 256 on ME1B.
        Assert.True(Board.Flash.Skip(pages * 264).Take((sectors_end - pages) * 264).All(b => b == 0xFF));
        // The first byte after the last sector must still be 0x00, showing the write erased only
        // the sectors it used.
        Assert.Equal(0x00, Board.Flash[sectors_end * 264]);
    }

    [Fact]
    public void RefusesMissingOrTooBigFileAndUnknownFlash()
    {
        Board.PlugIn("ME1B");
        // Kept so the refusals can be shown to leave the flash unchanged.
        byte[] before = (byte[])Board.Flash.Clone();
        Connect();
        Assert.Contains("File Error", Run(() => mercury.FlashWriteBitstream("/no/such/file.bit"), "Flash write failed."));
        // One byte more than 4096 × 264 = 1081344, the limit in the message.
        string path = WriteFile(4096 * 264 + 1);
        Assert.Contains("Bitfile too big! (> 1081344 Bytes)", Run(() => mercury.FlashWriteBitstream(path), "Flash write failed."));
        Assert.Equal(before, Board.Flash);
        // Changing the second ID byte makes the flash unknown; the message prints it in decimal,
        // 0x24 as 36, and the erase is refused without touching the flash.
        Board.FlashID[1] = 0x24;
        Run(mercury.FlashChipErase, "Flash ID wrong (ManufID=31, DevID=36)");
        Assert.Equal(before, Board.Flash);
    }
}
