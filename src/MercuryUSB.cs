/*
 * Drives an FTDI USB chip in asynchronous bit-bang mode to talk SPI to a flash chip and to an
 * FPGA, and reports results to a UI through property-change events. Each public operation starts a
 * background thread that spins on _busy with Interlocked.CompareExchange until it can set 2, runs
 * a private worker and sets it back to 0. A 100 ms heartbeat timer claims the same counter with 1
 * to check that the device is still attached. Workers build SPI traffic from BangByte, which turns
 * each byte into 17 pin-state characters with one clock pulse per bit, and read replies by
 * sampling pin states between clock pulses. Flash programming identifies the chip by its ID bytes,
 * erases only the sectors the file needs, then writes page by page, polling the status after each
 * step. The FTDI handle, the console log and the fields behind the properties are static, so every
 * instance shares them.
 */
using System;
using System.Text;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.ComponentModel;
using System.Timers;
using FTD2XX_NET;

/// <summary>
/// Property setters raise PropertyChanged on whatever thread runs them, which is usually a worker
/// thread or the timer's thread.
/// </summary>
public class MercuryUSB : INotifyPropertyChanged
{
    // Bit locations in SPI read data
    private const int miso_bit = 3;
    private const int mosi_bit = 4;

    private const byte miso_mask = 0b00001000;


    // Pin states for the bit-bang pin outputs 
    private const byte select_fpga = 0b00000001;
    private const byte select_flash = 0b00000010;
    private const byte select_none = 0b00000011;
    private const byte clock_high = 0b00000100;

    /// <summary>
    /// One D2XX handle for every instance and every worker thread; workers claim _busy before they
    /// use it.
    /// </summary>
    private static FTDI myFtdiDevice = new FTDI();
    private static FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;
    private static uint FTDI_bytes_written = 0;

    private static int _dataread = 0;
    private static int _progress = 0;
    private static bool _connected = false;
    /// <summary>
    /// 0 when idle, 1 while the heartbeat checks the device, 2 while a worker runs.
    /// </summary>
    private static int _busy = 0;
    private static StringBuilder _console = new StringBuilder();
    /// <summary>
    /// Static scratch string reused by _FlashWritePage and SPI_InByte to hold the next chunk for
    /// FTDI_write.
    /// </summary>
    private static string tosend;

    private FlashChip flashChip;
    
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// The arguments are manufacturer ID, device ID, size in bytes, page size, block size and
    /// sector size in pages. 0x42000 = 1024 pages × 264 bytes, 0x108000 = 4096 pages × 264 bytes.
    /// </summary>
    private FlashChip AT45DB021D = new FlashChip(0x1F, 0x23, 0x42000, 264, 8, 128);
    /// <summary>
    /// Both entries share a manufacturer ID, so _FlashIdentify tells them apart by the device ID
    /// byte, 0x23 or 0x25; _FlashEraseSectors also checks for 0x25 to pick its sector address
    /// layout.
    /// </summary>
    private FlashChip AT45DB081D = new FlashChip(0x1F, 0x25, 0x108000, 264, 8, 256);

    /// <summary>
    /// Raised on a thread-pool thread; Connect starts it after a successful open, and Disconnect or
    /// a failed check stops it.
    /// </summary>
    public System.Timers.Timer heartbeat;


    public MercuryUSB() 
    {
        // AutoReset keeps it firing every 100 ms until Stop; nothing runs until Start is called.
        heartbeat = new System.Timers.Timer(100);
        heartbeat.Elapsed += new ElapsedEventHandler(HeartbeatTick);
        heartbeat.AutoReset = true;
    }


    /* Initialize Mercury programmer */
    public void init()
    {
        /* print welcome message */    
        string version = FileVersionInfo.GetVersionInfo(GetType().Assembly.Location).FileVersion;
        // The version shown is the file version of the assembly that holds this class.
        ConsoleWriteLine("Mercury Programmer (" + version + ") - © 2013 PeldaLio LLC");
        ConsoleWriteLine("Welcome! Click 'Connect' to begin.");

        // Setting both properties raises their change events, so a newly bound UI starts in the
        // idle, disconnected state.
        connected = false;
        busy = 0;
    }

    /* Setters and Getters */
    public bool connected
    {
        get { return _connected; }
        set 
        {
            _connected = value;
            SendPropertyChanged("connected");
        }
    }

    public int busy
    {
        get { return _busy; }
        set 
        { 
            _busy = value;
            SendPropertyChanged("busy");
        }
    }

    public string console
    {
        // The log only grows; each read builds a new string from the whole buffer.
        get { return _console.ToString(); }
    }

    /// <summary>
    /// Progress runs from 0 to 1000: jobs set 1000 on success, 0 on failure, and 1 to show the
    /// indeterminate bar while _FlashPollDone waits.
    /// </summary>
    public int progress
    {
        get { return _progress; }
        set 
        { 
            _progress = value;
            SendPropertyChanged("progress");
        }
    }

    /// <summary>
    /// Last value returned by RegisterRead, published so a bound UI can show it.
    /// </summary>
    public int dataread
    {
        get { return _dataread; }
        set
        {
            _dataread = value;
            SendPropertyChanged("dataread");
        }
    }

    /* Console printing methods */
    public void ConsoleWriteLine(string towrite)
    {
        // Each append raises a change for the whole console text, so a listener re-reads the full
        // log every time.
        _console.Append(towrite + Environment.NewLine);
        SendPropertyChanged("console");
    }

    public void ConsoleWrite(string towrite)
    {
        _console.Append(towrite);
        SendPropertyChanged("console");
    }

    /* Notifies the UI that a variable has changed */
    private void SendPropertyChanged(string name)
    {
        // Does nothing when no listener is attached.
        if (PropertyChanged != null)
            PropertyChanged(this, new PropertyChangedEventArgs(name));
    }

    /* Periodically checks for a USB device */
    private void HeartbeatTick(object sender, ElapsedEventArgs eArgs)
    {
        // busy is the only lock between the heartbeat and the worker threads. It is taken with
        // Interlocked.CompareExchange, and a value of 2 means an operation is in progress.
        if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0) return;
        
        // CompareExchange has already stored 1; assigning through the setter only adds the change
        // notification.
        busy = 1;

        UInt32 ID = 0;
        // GetDeviceID fails once the opened device is gone, which is taken as a lost connection;
        // the heartbeat then stops itself so the loss is reported once.
        ftStatus = myFtdiDevice.GetDeviceID(ref ID);
        if(ftStatus != FTDI.FT_STATUS.FT_OK)
        {
            ConsoleWriteLine("Connection lost.");
            connected = false;
            progress = 0;
            heartbeat.Stop();
        }

        busy = 0;
    }

    /* Sets the raw pin values before SPI communication is handled */
    public void SetPins(byte inByte)
    {      
        // Runs on a background thread like the other jobs, so the call returns before the pins
        // change.
        Thread threadSetPins = new Thread(delegate()
        {

            while (Interlocked.CompareExchange(ref _busy, 2, 0) != 0) ;
            busy = 2;

            // Mask 0xFF makes all eight pins outputs in mode 0x01, so the single byte written next
            // drives every pin directly.
            myFtdiDevice.SetBitMode(0b11111111, 0x01); // SPI_Reset   
            FTDI_write(byte2string(inByte));

            busy = 0;

        });
        // Background threads do not keep the process alive, so a job still waiting on busy ends
        // when the application exits.
        threadSetPins.IsBackground = true;
        threadSetPins.Start();
    }

    /* Connection methods */
    public void Connect(bool ConnectByIndex, UInt32 Index)
    {
        Thread threadConnect = new Thread(delegate()
        {

            // Connect waits on busy like the other jobs. The heartbeat is only started after a
            // successful open.
            if (connected)
            {
                ConsoleWriteLine("Already Connected!");
                return;
            }

            while (Interlocked.CompareExchange(ref _busy, 2, 0) != 0) ;
            busy = 2;
            // _Connect returns true only after every setup step succeeded; on false, connected
            // stays false and the heartbeat is not started.
            connected = _Connect(ConnectByIndex, Index);
            if (connected) heartbeat.Start();
            busy = 0;

        });
        threadConnect.IsBackground = true;
        threadConnect.Start();

    }

    public void Disconnect()
    {
        Thread threadDisconect = new Thread(delegate()
        {
            // This check runs before busy is claimed, so it sees the state as of the call.
            if (!connected)
            {
                ConsoleWriteLine("Already Disconnected!");
                return;
            }

            while (Interlocked.CompareExchange(ref _busy, 2, 0) != 0) ;
            busy = 2;
            // _Disconnect returns the new connection state: false after a successful close, true
            // if Close failed, in which case the heartbeat keeps running.
            connected = _Disconnect();
            if (!connected) heartbeat.Stop();
            busy = 0;

        });
        threadDisconect.IsBackground = true;
        threadDisconect.Start();
    }


    /* Flash control and identification methods */
    public void FlashIdentify()
    {
        Thread threadFlashIdentify = new Thread(delegate()
        {

            while (Interlocked.CompareExchange(ref _busy, 2, 0) != 0) ;
            busy = 2;


            // Unlike the erase and write jobs, this does not call AssertProgPin, so it runs in
            // whatever bit mode is current.
            _FlashIdentify();

            busy = 0;

        });
        threadFlashIdentify.IsBackground = true;
        threadFlashIdentify.Start();

    }

    public void FlashChipErase()
    {
        // Created on the calling thread and captured by the worker; it times only the erase, not
        // identification.
        Stopwatch timeElapsed = new Stopwatch();

        Thread threadFlashChipErase = new Thread(delegate()
        {
                       
            while (Interlocked.CompareExchange(ref _busy, 2, 0) != 0) ;
            busy = 2;
            
            // Bit 5 is switched to an output for the whole identify-and-erase sequence and back to
            // an input afterwards, even when identification fails.
            AssertProgPin(true);
            if (_FlashIdentify())
            {
                timeElapsed.Start();
                if (_FlashEraseChip())
                {
                    ConsoleWriteLine("Flash erase successful.");
                    progress = 1000;
                }
                else
                {
                    ConsoleWriteLine("Flash erase failed.");
                    progress = 0;
                }
                timeElapsed.Stop();
                ConsoleWriteLine("Time elapsed: " + timeElapsed.Elapsed);
            }

            AssertProgPin(false);

            busy = 0;

        });
        threadFlashChipErase.IsBackground = true;
        threadFlashChipErase.Start();
    }

    public void FlashWriteBitstream(string path)
    {
        Stopwatch timeElapsed = new Stopwatch();

        Thread threadFlashWriteBitstream = new Thread(delegate()
        {

            while (Interlocked.CompareExchange(ref _busy, 2, 0) != 0) ;
            busy = 2;
            
            AssertProgPin(true);
            if (_FlashIdentify())
            {
                timeElapsed.Start();
                // _FlashWriteBitstream reads the file, erases the needed sectors and programs the
                // pages, logging its own errors; only the summary is printed here.
                if (_FlashWriteBitstream(path))
                {
                    ConsoleWriteLine("Flash write complete.");
                    progress = 1000;
                }
                else
                {
                    ConsoleWriteLine("Flash write failed.");
                    progress = 0;
                }
                timeElapsed.Stop();
                ConsoleWriteLine("Time elapsed: " + timeElapsed.Elapsed);
            }
            AssertProgPin(false);

            busy = 0;

        });
        threadFlashWriteBitstream.IsBackground = true;
        threadFlashWriteBitstream.Start();

    }

    public void RegisterWrite(byte address, int datawrite)
    {
        Thread threadregwrite = new Thread(delegate()
        {
            while (Interlocked.CompareExchange(ref _busy, 2, 0) != 0) ;
            busy = 2;
         
            _RegisterWrite(address, datawrite);
        
            busy = 0;
            // Logged after busy is released, so another job may already be running when this line
            // appears.
            ConsoleWriteLine(" Wrote 0x" + datawrite.ToString("X").PadLeft(8, '0') + " => FPGA address 0x" + address.ToString("X2"));
        });
        threadregwrite.IsBackground = true;
        threadregwrite.Start();
    }

    public void RegisterRead(byte address)
    {
        Thread threadregread = new Thread(delegate()
        {
            while (Interlocked.CompareExchange(ref _busy, 2, 0) != 0) ;
            busy = 2;

            // The setter publishes the value before the log line below reads it back through the
            // property.
            dataread = _RegisterRead(address);


            busy = 0;
            ConsoleWriteLine("  Read 0x" + dataread.ToString("X").PadLeft(8, '0') + " <= FPGA address 0x" + address.ToString("X2"));
        });
        threadregread.IsBackground = true;
        threadregread.Start();
    }

    public void TestLoopback()
    {
        Thread threadtestloopback = new Thread(delegate()
        {
            while (Interlocked.CompareExchange(ref _busy, 2, 0) != 0) ;
            busy = 2;

            // The result is discarded; a wrong version read ends the test without a message.
            _testloopback();

            busy = 0;
        });
        threadtestloopback.IsBackground = true;
        threadtestloopback.Start();
    }


    /* Beginning of private methods region */
    private bool _Connect(bool ConnectByIndex, UInt32 Index)
    {
        string serial_str = "";

        // Without an index, the device is opened by its USB description, the same string
        // WriteEEPROM stores.
        if (ConnectByIndex) ftStatus = myFtdiDevice.OpenByIndex(Index);
        else ftStatus = myFtdiDevice.OpenByDescription("Mercury FPGA");
        
        if (ftStatus != FTDI.FT_STATUS.FT_OK)
        {
            ConsoleWriteLine("Unable to connect. Make sure the board is connected via USB.");
            return false;
        }

        // Setup order is baud rate, bit-bang mode with bit 5 as an input, serial number, then both
        // selects raised; the first failing step returns false.
        ftStatus = myFtdiDevice.SetBaudRate(3000000);
        if (ftStatus != FTDI.FT_STATUS.FT_OK)
        {
            ConsoleWriteLine("Error setting baud rate.");
            return false;
        }

        if (!AssertProgPin(false))
        {
            ConsoleWriteLine("Error initializing bit mode.");
            return false;
        }

        ftStatus = myFtdiDevice.GetSerialNumber(out serial_str);
        if (ftStatus != FTDI.FT_STATUS.FT_OK)
        {
            ConsoleWriteLine("Error reading serial number.");
            return false;
        }

        // Deselect is the first pin write after entering bit-bang mode, so both selects start
        // high.
        if (SPI_Deselect())
        {
            ConsoleWriteLine("Connected to board; serial number is " + serial_str + ".");
            return true;
        }
        else
        {
            ConsoleWriteLine("Error initializing pins.");
            return false;
        }
        
    }

    private bool _Disconnect()
    {
        ftStatus = myFtdiDevice.Close();

        if (ftStatus == FTDI.FT_STATUS.FT_OK)
        {
            ConsoleWriteLine("Disconnected.");
            // The return value is the connected state, hence false on success.
            return false;
        }

        return true;
    }

    private bool _FlashIdentify()
    {
        // write out the command to read the chips device id
        SPI_OutByte(0x9F, select_flash);

        // read the four response bytes from the device
        byte[] devicedata = new byte[4];
        // The 0x9F command is followed by four clocked reads under the same select; only the first
        // two bytes are compared below.
        for (int i = 0; i < 4; i++)
            devicedata[i] = SPI_InByte(select_flash);

        // deselect the flash chip
        SPI_Deselect();

        // find the manufacturer id and device id
        byte ManufID = devicedata[0];
        // For example, reply bytes 0x1F, 0x23 match AT45DB021D and 0x1F, 0x25 match AT45DB081D;
        // any other pair leaves flashChip unchanged.
        byte DevID = devicedata[1];

        // check for supported flash chips
        if (ManufID == AT45DB021D.ManufacturerID && DevID == AT45DB021D.DeviceID)
        {            
            // Erase and write read their sizes from flashChip, which is why both flash jobs
            // identify the chip before starting.
            flashChip = AT45DB021D;
            ConsoleWriteLine("2Mbit Flash chip detected (ME1A)");
            return true;
        }
        else if (ManufID == AT45DB081D.ManufacturerID && DevID == AT45DB081D.DeviceID)
        {
            flashChip = AT45DB081D;
            ConsoleWriteLine("8Mbit Flash chip detected (ME1B)");
            return true;
        }
        else
        {
            // Two writes put the numbers on one line, printed in decimal.
            ConsoleWrite("Flash ID wrong");
            ConsoleWriteLine(" (ManufID=" + ManufID + ", DevID=" + DevID + ")");
            return false;
        }
        
    }

    private bool _FlashEraseChip()
    {
        // All four bytes go out under one chip select; the deselect that follows ends the command
        // before polling starts.
        byte[] FlashCmd = { 0xC7, 0x94, 0x80, 0x9A };

        ConsoleWriteLine("Erasing Flash chip. This may take a moment. Please wait...");

        SPI_OutBytes(FlashCmd, select_flash);
        SPI_Deselect();
        
        // true shows the indeterminate bar, since a whole-chip erase gives no per-step progress.
        return _FlashPollDone(true);
    }

    private bool _FlashEraseSectors(UInt16 numSectors)
    {
        // Sector 0 is erased in two commands, 0a and 0b, which differ only in the third byte
        // (0x10); later sectors are addressed through the second byte.
        byte[] FlashCmd1 = { 0x7C, 0, 0, 0 };                   // Sector 0a command
        byte[] FlashCmd2 = { 0x7C, 0, 0x10, 0 };                // Sector 0b command
        byte[] FlashCmdNext = { 0x7C, 0, 0, 0 };                // Command for all other sectors

        // Zero sectors comes from an empty file, so there is nothing to erase.
        if (numSectors < 1) return true;
        
        ConsoleWriteLine("Erasing " + numSectors + " sectors...");
        progress = 0;

        SPI_OutBytes(FlashCmd1, select_flash);
        SPI_Deselect();

        if (!_FlashPollDone(false))
        {
            ConsoleWriteLine("Error erasing flash sector 0a");
            return false;
        }

        SPI_OutBytes(FlashCmd2, select_flash);
        SPI_Deselect();

        if (!_FlashPollDone(false))
        {
            ConsoleWriteLine("Error erasing flash sector 0b");
            return false;
        }

        // Sector 0 counts as one step. With 3 sectors progress reads 333 after sector 0, then 666
        // and 1000 after sectors 1 and 2 (integer division).
        progress = 1000 / numSectors;

        for (byte i = 1; i < numSectors; i++)                   // Erase the rest of the necessary sectors
        {
            // On the 0x25 chip the sector number is shifted left one bit, so sector 3 is sent as
            // 0x06; otherwise it is sent as is.
            FlashCmdNext[1] = i;
            if (flashChip.DeviceID == AT45DB081D.DeviceID)
                FlashCmdNext[1] = (byte)(i << 1);

            SPI_OutBytes(FlashCmdNext, select_flash);
            SPI_Deselect();

            if (!_FlashPollDone(false))
            {
                ConsoleWriteLine("Error erasing flash sector " + i);
                return false;
            }
            
            progress = (i + 1) * 1000 / numSectors;
        }
        
        return true;
    }

    private bool _FlashWriteBitstream(string path)
    {
        // ReadFile has already logged the error when it returns null.
        byte[] bitstream = ReadFile(path);
        if (bitstream == null)
            return false;
        // Size is in bytes: 0x42000 or 0x108000 depending on the chip detected.
        if (bitstream.Length > flashChip.Size)
        {
            ConsoleWriteLine("Bitfile too big! (> " + flashChip.Size + " Bytes)");
            return false;
        }

        // Both counts round up. A 100000-byte file gives 100000 / 264 = 378.8, so 379 pages; with
        // 128-page sectors that is 379 / 128 = 2.96, so 3 sectors.
        UInt16 pagesNeeded = (UInt16)Math.Ceiling((double)bitstream.Length / flashChip.PageSize);
        UInt16 sectorsRequired = (UInt16)Math.Ceiling((double)pagesNeeded / flashChip.SectorSize);


        ConsoleWriteLine("Read " + bitstream.Length + " bytes -> " + pagesNeeded + " pages (" + sectorsRequired + " sectors)");

        // Sectors past sectorsRequired are neither erased nor written here.
        if (!_FlashEraseSectors(sectorsRequired))
            return false;

        // offset walks the file, page is the flash page index from 0, and remaining drops by 264
        // per page, so the loop runs pagesNeeded times.
        int offset = 0;
        int page = 0;
        int remaining = bitstream.Length;

        ConsoleWriteLine("Writing new data... ");

        while (remaining > 0)
        {
            //write one flash page
            byte[] pagedata = new byte[264];
            // The last page is padded with zeros: for a 600-byte file the third page carries bytes
            // 528 to 599 followed by 192 zeros.
            for (int i = 0; i < 264; i++)
            {
                if (offset < bitstream.Length)
                    pagedata[i] = bitstream[offset];
                else
                    pagedata[i] = 0x00;  //load the page with zeroes if there is no data left
                offset++;
            }

            if (!_FlashWritePage(pagedata, page))
            
                return false;
            
            remaining = remaining - 264;
            page += 1;
            // Progress is pages written scaled to 1000; with 379 pages, page 100 gives 263.
            progress = (int)(1000.0 * ((double)page / pagesNeeded));
        }

        ConsoleWriteLine("Successfully wrote " + page + " flash pages.");

        return true;
    }

    private bool _FlashWritePage(byte[] pagedata, int address)
    {
        // The page index has 10 bits on the AT45DB021D and 12 on the AT45DB081D (0x108000 / 264
        // = 4096 pages).
        address &= 0xFFF;

        // The page index goes into the 0x88 address shifted left by one. For example, page
        // 300 (0x12C) gives bytes 0x02 and 0x58.
        byte PageBufByte1 = (byte)((address >> 7) & 0x1F);
        byte PageBufByte2 = (byte)((address << 1) & 0xFE);

        byte[] FlashCommandHdr = { 0x84, 0x00, 0, 0 };          // Command to write page to buffer
        byte[] FlashCommandPgm = { 0x88, PageBufByte1, PageBufByte2, 0 };     // Command to program buffer into page

        // The whole page goes out in one write: 4 header bytes, 264 data bytes, a deselect, 4
        // program bytes and a final deselect, 272 × 17 + 2 = 4626 pin states. The deselect between
        // them ends the buffer load before the program command starts.
        tosend = BangBytes(FlashCommandHdr, select_flash) + BangBytes(pagedata, select_flash)
                + byte2string(select_none) + BangBytes(FlashCommandPgm, select_flash) + byte2string(select_none);


        if (!FTDI_write(tosend)) return false;
        
        // Polled without the indeterminate bar so the per-page progress stays visible.
        return _FlashPollDone(false);
    }

    private bool _FlashPollDone(bool prog)
    {
        // Polling gives up after 300000 attempts; each attempt is a command write, a pin read and
        // a deselect, so the limit counts device calls, not time.
        int _polls = 0;
        bool _ready = false;            // The _ready bit from status register

        if (prog) progress = 1;         // Causes the indeterminate status bar

        while ((_ready == false) && (_polls != 300000))
        {
            _polls++;

            // Ready is read as the MISO level right after the 0xD7 command byte, without clocking
            // in a status byte; a high level counts as ready.
            SPI_OutByte(0xD7, select_flash);
            _ready = SPI_InBit();
            SPI_Deselect();
        } 
        if (!_ready)
        {
            ConsoleWriteLine("Flash status polling timeout. ");
            ConsoleWriteLine("Failed after " + _polls + " polls.");
        }

        return _ready;
    }
 
    private void _RegisterWrite(byte address, int datawrite)
    {
        byte[] data = new byte[4];
        // Register frame: address byte, then an operation byte (2 writes, 1 reads), then four data
        // bytes, all under the FPGA select.
        SPI_OutByte(address, select_fpga);
        SPI_OutByte(2, select_fpga);

        // Data goes out most significant byte first: 0x12345678 is sent as 0x12, 0x34, 0x56, 0x78.
        data[0] = (byte)((0xFF000000 & datawrite) >> 24);
        data[1] = (byte)((0x00FF0000 & datawrite) >> 16);
        data[2] = (byte)((0x0000FF00 & datawrite) >> 8);
        data[3] = (byte)((0x000000FF & datawrite));
        
        SPI_OutBytes(data, select_fpga);
        SPI_Deselect();
    }

    private int _RegisterRead(byte address)
    {
        byte[] response = new byte[4];

        SPI_OutByte(address, select_fpga);
        SPI_OutByte(1, select_fpga);

        // Each SPI_InByte clocks eight bits while the FPGA stays selected.
        for (int i=0; i<4; i++)
            response[i] = SPI_InByte(select_fpga);

        SPI_Deselect();

        // Bytes arrive most significant first; 0xAF, 0xFE, 0x00, 0x01 give 0xAFFE0001, which is
        // negative as an int.
        return (response[3] |
                response[2] << 8 |
                response[1] << 16 |
                response[0] << 24);
    }

    private byte[] ReadFile(string filePath)
    {
        byte[] buffer;
        // Any failure, from opening or reading, is reported as a generic File Error and turned
        // into null.
        try
        {
            FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            try
            {
                // The buffer is sized for the whole file at once, and the loop below repeats Read
                // until it returns 0, since one call may return fewer bytes.
                int length = (int)fileStream.Length;  // get file length
                buffer = new byte[length];            // create buffer
                int count;                            // actual number of bytes read
                int sum = 0;                          // total number of bytes read

                // read until Read method returns 0 (end of the stream has been reached)
                while ((count = fileStream.Read(buffer, sum, length - sum)) > 0)
                    sum += count;  // sum is a buffer offset for next reading
            }
            finally
            {
                fileStream.Close();
            }
        }
        catch
        {
            ConsoleWriteLine("File Error");
            return null;
        }
        return buffer;
    }

    private bool AssertProgPin(bool assert)
    {
        // Mode 0x01 is asynchronous bit-bang and the mask picks the output pins. Both masks make
        // bits 0, 1, 2 and 4 outputs and leave bit 3 (MISO) an input; asserting also makes bit 5
        // an output.
        if (assert)
            ftStatus = myFtdiDevice.SetBitMode(0b00110111, 0x01);
        else
            ftStatus = myFtdiDevice.SetBitMode(0b00010111, 0x01);

        if (ftStatus != FTDI.FT_STATUS.FT_OK)
        {
            ConsoleWriteLine("Error changing bit mode.");
            return false;
        }
        return true;
    }

    // Writes bytes to the FTDI output, returns false if there was an error
    private bool SPI_OutBytes(byte[] data, byte device_select)
    {
        // n bytes become 17n pin states in a single write; the select is still low at the end, so
        // the caller deselects.
        return FTDI_write(BangBytes(data, device_select));
    }

    // Writes a single "byte" to the FTDI output, returns false if there was an error
    private bool SPI_OutByte(byte data, byte device_select)
    {
        return FTDI_write(BangByte(data, device_select));
    }

    // Reads a "byte" from the FTDI, returns the SPI input value as a byte
    private byte SPI_InByte(byte device_select)
    {
        // Bits are sampled most significant first. Each step reads the pins before its clock
        // pulse, so receivedBytes[7] holds the level present before the first rising edge.
        byte inByte;
        byte[] receivedBytes = new byte[8];

        char[] toWrite = new char[2];
        
        // Clock on, clock off, for all 8 bit positions
        // While the clock is on, data is "returned" by SPI device
        // e.g, at clock rising edge, send clock down, read bit
        for (int i = 7; i >= 0; i--)
        {
            ftStatus = myFtdiDevice.GetPinStates(ref receivedBytes[i]);
            // Each pulse is clock high then clock low, with MOSI at 0 and the select held.
            toWrite[0] = (char)(device_select | clock_high);
            toWrite[1] = (char)(device_select);
            tosend = new string(toWrite);

            FTDI_write(tosend);
        }

        // "Sanitize" so inByte can be a byte
        inByte = 0x00;
        for (int i = 7; i >= 0; i--)
        {
            // For example, a pin sample of 0x08 at i = 7 becomes 1, then 0x80, setting the top bit
            // of the result.
            receivedBytes[i] = (byte)(receivedBytes[i] & miso_mask);    // isolate bit
            receivedBytes[i] = (byte)(receivedBytes[i] >> miso_bit);    // move to bit 0
            receivedBytes[i] = (byte)(receivedBytes[i] << i);           // move to bit i
            inByte = (byte)(inByte | receivedBytes[i]);                 // concat to inByte
        }

        return inByte;
    }

    // Same as InByte, but for reading only one bit at a time
    private bool SPI_InBit()
    {
        // No clock pulse is sent; this reads the current MISO level only.
        byte inByte = 0x00;
        ftStatus = myFtdiDevice.GetPinStates(ref inByte);
        
        return ((inByte & miso_mask) == miso_mask);
    }

    // Brings all the device_select pins high
    private bool SPI_Deselect()
    {
        // One pin state with both selects high and clock and MOSI low.
        return FTDI_write(byte2string(select_none));
    }

    private bool FTDI_write(string send)
    {
        // Returns true only when the status is FT_OK.
        ftStatus = myFtdiDevice.Write(send, send.Length, ref FTDI_bytes_written);
        if (ftStatus != FTDI.FT_STATUS.FT_OK)
            return false;
        else
            return true;
    }

    // Encode byte into desired FTDI output
    private string BangByte(byte inByte, byte device_select)
    {
        // Two pin states per bit, most significant bit first: data with clock low, then data with
        // clock high. A closing state drops clock and data. With 0x9F and select_flash (0x02), bit
        // 7 gives 0x12 then 0x16, and bit 6 gives 0x02 then 0x06.
        char[] toWrite = new char[17];
        byte outByte = 0x00;

        for (int i = 0; i < 8; i++)
        {
            outByte = (byte)(DataOutBit(inByte, 7 - i) | device_select);
            toWrite[i * 2] = (char)outByte;
            toWrite[i * 2 + 1] = (char)(outByte | clock_high);
        }

        toWrite[16] = (char)(device_select);

        return new string(toWrite);

    }

    // Encode byte array into desired FTDI output
    private string BangBytes(byte[] inBytes, byte select)
    {
        string output = "";

        // Each byte adds 17 characters, so a 264-byte page becomes 4488.
        for (int b = 0; b <= inBytes.Length - 1; b++)
        {
            output += BangByte(inBytes[b], select);
        }

        return output;
    }
    
    // Create a string to write to the FTDI given an input byte    
    private string byte2string(byte inByte)
    {
        // Wraps one pin state as a one-character string for FTDI_write.
        char[] newString = new char[1];
        newString[0] = (char)inByte;

        return new string(newString);
    }

    // Does the appropriate encoding locic for writing a single bit
    private byte DataOutBit(byte inByte, int n)
    {

        // Example: inByte 0x9F with n = 7 gives 1, then 0x10 on the MOSI bit.
        inByte = (byte)(inByte >> n);       
        inByte = (byte)(inByte & 0x01);
        inByte = (byte)(inByte << mosi_bit);
        
        return inByte;
    }

    /* Debugging methods and artifact region */

    public void ListDevices()
    {
        // Runs on the calling thread and does not claim busy.
        ConsoleWriteLine("Scanning for FTDI devices...");

        UInt32 numDevices = 0;
        ftStatus = myFtdiDevice.GetNumberOfDevices(ref numDevices);

        if (ftStatus == FTDI.FT_STATUS.FT_OK)
        {
            ConsoleWriteLine("Number of FTDI devices: " + numDevices.ToString());
            ConsoleWriteLine("");
        }
        else
        {
            ConsoleWriteLine("Failed to get number of devices (error " + ftStatus.ToString() + ")");
            return;
        }

        // Sized from the count just read; GetDeviceList fills one entry per device.
        FTDI.FT_DEVICE_INFO_NODE[] ftdiDeviceList = new FTDI.FT_DEVICE_INFO_NODE[numDevices];

        ftStatus = myFtdiDevice.GetDeviceList(ftdiDeviceList);

        if (ftStatus == FTDI.FT_STATUS.FT_OK)
        {
            for (UInt32 i = 0; i < numDevices; i++)
            {
                ConsoleWriteLine("Device Index: " + i.ToString());
                ConsoleWriteLine("Flags: " + String.Format("{0:x}", ftdiDeviceList[i].Flags));
                ConsoleWriteLine("Type: " + ftdiDeviceList[i].Type.ToString());
                ConsoleWriteLine("ID: " + String.Format("{0:x}", ftdiDeviceList[i].ID));
                ConsoleWriteLine("Location ID: " + String.Format("{0:x}", ftdiDeviceList[i].LocId));
                ConsoleWriteLine("Serial Number: " + ftdiDeviceList[i].SerialNumber.ToString());
                ConsoleWriteLine("Description: " + ftdiDeviceList[i].Description.ToString());
                ConsoleWriteLine("");
            }
        }

    }

    private void DebugByte(byte inByte)
    {
        byte[] bytes = new byte[1];
        bytes[0] = inByte;

        // Prints the byte as two uppercase hex digits, for example 0x0A as "0A".
        ConsoleWriteLine(BitConverter.ToString(bytes));
    }

    private void DebugChar(char inChar)
    {
        byte[] bytes = new byte[1];
        // Only the low 8 bits of the char are kept.
        bytes[0] = (byte)inChar;

        ConsoleWriteLine(BitConverter.ToString(bytes));
    }

    public string HexToBinary(byte inHex)
    {
		// Formats the byte as two hex digits, parses them back and prints base 2 without leading
		// zeros: 0x05 gives "101".
		return Convert.ToString(Convert.ToInt32(BitConverter.ToString(new byte[] { inHex }), 16), 2); 
    }

    private bool _testloopback()
    {
        //Check version was read properly, meaning test fpga config is loaded
        if (_RegisterRead(0x00) == Convert.ToInt32("AFFE0001",16))
            ConsoleWriteLine("PASS - Mercury test binary is loaded.");
        else
            return false;

        // The patterns cover all low, all high and both alternating layouts, so each pin is seen
        // low and high, including next to a neighbour at the other level.
        _testloopback_pins(Convert.ToInt32("000000000000000", 2));         // All 15 pins low
        _testloopback_pins(Convert.ToInt32("111111111111111", 2));         // All 15 pins high
        _testloopback_pins(Convert.ToInt32("010101010101010", 2));
        _testloopback_pins(Convert.ToInt32("101010101010101", 2));


        return true;
    }

    private bool _testloopback_pins(Int32 pattern)
    {
        Int32 datain = 0;
        // Only 15 bits are tested, matching the 15-pin groups named in the messages.
        pattern &= 0x7FFF; //0b0111 1111 1111 1111

        // Register 4 takes the pattern and register 1 picks the direction (1, then 2); registers 2
        // and 3 return what was seen.
        _RegisterWrite(0x04, pattern);
        ConsoleWriteLine("************************");
        ConsoleWriteLine(Convert.ToString(pattern, 2).PadLeft(15, '0') + " TEST PATTERN ");
        _RegisterWrite(0x01, 1);
        // Machine delay for propagation
        Thread.Sleep(200);
        datain = _RegisterRead(0x02);
        if (datain != pattern)
            ConsoleWriteLine(Convert.ToString(datain, 2).PadLeft(15, '0') + " (pins 14:0  <= pins 29:15) FAIL");
        else
            ConsoleWriteLine(Convert.ToString(datain, 2).PadLeft(15, '0') + " (pins 14:0  <= pins 29:15) PASS");

        _RegisterWrite(0x01, 2);
        // Machine delay for propagation
        Thread.Sleep(200);
        datain = _RegisterRead(0x03);
        if (datain != pattern)
            ConsoleWriteLine(Convert.ToString(datain, 2).PadLeft(15, '0') + " (pins 29:15 <= pins 14:0)  FAIL");
        else
            ConsoleWriteLine(Convert.ToString(datain, 2).PadLeft(15, '0') + " (pins 29:15 <= pins 14:0)  PASS");

        // Returns true whatever the comparisons gave; results appear only in the console.
        return true;
    }


    public bool WriteEEPROM(int serial)
    {
        // The description must stay equal to the string _Connect opens by, or a connect without an
        // index will not find the board.
        FTDI.FT232R_EEPROM_STRUCTURE ee = new FTDI.FT232R_EEPROM_STRUCTURE();
        ee.Manufacturer = "PeldaLio";
        ee.ManufacturerID = "";
        ee.Description = "Mercury FPGA";
        ee.SerialNumber = serial.ToString();
        ee.MaxPower = 500;
        ee.SelfPowered = false;
        ee.RIsD2XX = true;

        ftStatus = myFtdiDevice.WriteFT232REEPROM(ee);

        if (ftStatus != FTDI.FT_STATUS.FT_OK)
        {
            ConsoleWriteLine("EEPROM write error! :(");
            return false;
        }

        ConsoleWriteLine("EEPROM written successfully to board " + serial.ToString() + " :)");
        return true;
    }

    // Contains Flash chip characteristics
    class FlashChip
    {
        /// <summary>
        /// Read-only description of a supported chip: Size and PageSize are in bytes, and
        /// SectorSize is in pages, as _FlashWriteBitstream uses it.
        /// </summary>
        public readonly byte ManufacturerID;
        public readonly byte DeviceID;
        public readonly uint Size;
        public readonly UInt16 PageSize;
        public readonly UInt16 BlockSize;
        public readonly UInt16 SectorSize;

        public FlashChip(byte manufid, byte devid, uint size, UInt16 pagesize, UInt16 blockSize, UInt16 sectorSize)
        {
            ManufacturerID = manufid;
            DeviceID = devid;
            Size = size;
            PageSize = pagesize;
            BlockSize = blockSize;
            SectorSize = sectorSize;
        }
    }

}
