using System;
using System.Diagnostics;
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
            Assert.True(waited.Elapsed.TotalSeconds < 60, "Waited for: " + last + "\n" + mercury.console.Substring(start));
            Thread.Sleep(10);
        }
        return mercury.console.Substring(start);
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
}
