/* Stand-in for FTDI's managed D2XX wrapper (FTD2XX_NET.dll) and the device behind it: one
 * FT232R in asynchronous bit-bang mode, wired to one Mercury board (Board.cs). No board can be
 * attached to the build and test machines. On Windows with a real board, FTDI's own
 * FTD2XX_NET.dll takes this assembly's place. Only the members that MercuryUSB calls. */
namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS
        {
            FT_OK,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED,
            FT_IO_ERROR
        }

        public enum FT_DEVICE
        {
            FT_DEVICE_232R
        }

        public class FT_DEVICE_INFO_NODE
        {
            public uint Flags;
            public FT_DEVICE Type;
            public uint ID;
            public uint LocId;
            public string SerialNumber;
            public string Description;
        }

        public class FT232R_EEPROM_STRUCTURE
        {
            public string Manufacturer;
            public string ManufacturerID;
            public string Description;
            public string SerialNumber;
            public ushort MaxPower;
            public bool SelfPowered;
            public bool RIsD2XX;
        }

        private const uint device_id = 0x04036001;     // FTDI's vendor ID, the FT232R's product ID

        private bool open = false;
        private byte outputs = 0;       // pins that SetBitMode made outputs
        private byte latch = 0;         // the last pin state written

        /* Opening and closing */
        public FT_STATUS OpenByIndex(uint index)
        {
            return Open(index == 0);
        }

        public FT_STATUS OpenByDescription(string description)
        {
            return Open(description == Board.Description);
        }

        private FT_STATUS Open(bool found)
        {
            if (!found || !Board.PluggedIn) return FT_STATUS.FT_DEVICE_NOT_FOUND;
            open = true;
            outputs = 0;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Close()
        {
            if (!open) return FT_STATUS.FT_DEVICE_NOT_OPENED;
            open = false;
            return FT_STATUS.FT_OK;
        }

        // Calls on a device fail when it is not open or its cable has been pulled
        private FT_STATUS Ready()
        {
            if (!open) return FT_STATUS.FT_DEVICE_NOT_OPENED;
            if (!Board.PluggedIn) return FT_STATUS.FT_IO_ERROR;
            return FT_STATUS.FT_OK;
        }

        /* Device information */
        public FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            devcount = Board.PluggedIn ? 1u : 0u;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            if (Board.PluggedIn && devicelist.Length > 0)
            {
                devicelist[0] = new FT_DEVICE_INFO_NODE();
                devicelist[0].Flags = open ? 1u : 0u;
                devicelist[0].Type = FT_DEVICE.FT_DEVICE_232R;
                devicelist[0].ID = device_id;
                devicelist[0].LocId = 0x11;
                devicelist[0].SerialNumber = Board.SerialNumber;
                devicelist[0].Description = Board.Description;
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetSerialNumber(out string serial)
        {
            FT_STATUS status = Ready();
            serial = status == FT_STATUS.FT_OK ? Board.SerialNumber : "";
            return status;
        }

        public FT_STATUS GetDeviceID(ref uint id)
        {
            FT_STATUS status = Ready();
            if (status == FT_STATUS.FT_OK) id = device_id;
            return status;
        }

        public FT_STATUS WriteFT232REEPROM(FT232R_EEPROM_STRUCTURE ee)
        {
            FT_STATUS status = Ready();
            if (status != FT_STATUS.FT_OK) return status;
            Board.Description = ee.Description;
            Board.SerialNumber = ee.SerialNumber;
            return FT_STATUS.FT_OK;
        }

        /* Bit-bang I/O */
        public FT_STATUS SetBaudRate(uint baudrate)
        {
            return Ready();
        }

        // Mode 0x01 is asynchronous bit-bang; any other mode leaves no pin driven by Write
        public FT_STATUS SetBitMode(byte mask, byte mode)
        {
            FT_STATUS status = Ready();
            if (status != FT_STATUS.FT_OK) return status;
            outputs = mode == 0x01 ? mask : (byte)0;
            Board.Drive(Driven());
            return FT_STATUS.FT_OK;
        }

        // Each char is one pin state; only the output pins follow it
        public FT_STATUS Write(string data, int numBytesToWrite, ref uint numBytesWritten)
        {
            FT_STATUS status = Ready();
            if (status != FT_STATUS.FT_OK) return status;
            for (int i = 0; i < numBytesToWrite; i++)
            {
                latch = (byte)data[i];
                Board.Drive(Driven());
            }
            numBytesWritten = (uint)numBytesToWrite;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetPinStates(ref byte bitMode)
        {
            FT_STATUS status = Ready();
            if (status != FT_STATUS.FT_OK) return status;
            // Inputs read the board's MISO on pin 3 and are pulled up elsewhere
            byte inputs = (byte)(Board.Miso ? 0xFF : 0xF7);
            bitMode = (byte)((latch & outputs) | (inputs & ~outputs));
            return FT_STATUS.FT_OK;
        }

        // The levels the board sees: outputs as written, the other pins pulled up
        private byte Driven()
        {
            return (byte)((latch & outputs) | ~outputs);
        }
    }
}
