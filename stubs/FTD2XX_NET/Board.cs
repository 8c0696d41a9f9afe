/* Stand-in for the Mercury board behind the FT232R of FTDI.cs: no board can be attached to the
 * build and test machines. Two SPI devices share SCK (pin 2), MOSI (pin 4) and MISO (pin 3):
 * the AT45DB flash, selected by pin 0 low, and the FPGA with its loopback test design loaded,
 * selected by pin 1 low. A device samples MOSI on SCK's rising edge, puts out its next MISO bit
 * on the falling edge, and carries out a command when its chip-select goes high again. The
 * state is public so that a test can look at it or pull the cable; it lasts as long as the
 * process. MERCURY_BOARD=ME1B gives the 8 Mbit board, anything else the 2 Mbit one. */
using System;
using System.Collections.Generic;

namespace FTD2XX_NET
{
    public static class Board
    {
        private const int PageSize = 264;

        public static bool PluggedIn;
        public static string Description;
        public static string SerialNumber;

        /* The flash: an AT45DB021D (1024 pages, 128 pages a sector) or AT45DB081D (4096, 256) */
        public static byte[] FlashID;           // manufacturer and device ID
        public static int SectorPages;          // pages in each sector from sector 1 on
        public static byte[] Flash;             // the main memory, page after page
        private static byte[] buffer1 = new byte[PageSize];

        /* The FPGA's registers */
        public static int[] Registers;

        /* The pins' levels as the board sees them, and the level its devices drive onto MISO */
        public static byte Pins = 0xFF;
        internal static bool Miso = true;
        private static Device flash = new Device(FlashReply, FlashExecute);
        private static Device fpga = new Device(FpgaReply, FpgaExecute);

        static Board()
        {
            PlugIn(Environment.GetEnvironmentVariable("MERCURY_BOARD"));
        }

        // Plugs in a new board, "ME1B" for the 8 Mbit flash, with its flash erased
        public static void PlugIn(string board)
        {
            bool me1b = board == "ME1B";
            FlashID = new byte[] { 0x1F, (byte)(me1b ? 0x25 : 0x23) };
            SectorPages = me1b ? 256 : 128;
            Flash = new byte[(me1b ? 4096 : 1024) * PageSize];
            for (int i = 0; i < Flash.Length; i++) Flash[i] = 0xFF;
            Registers = new int[256];
            Description = "Mercury FPGA";
            SerialNumber = "ME000001";
            PluggedIn = true;
            Pins = 0xFF;
        }

        // The FT232R sets the pins to a new state
        internal static void Drive(byte now)
        {
            Edges(flash, now, 0);
            Edges(fpga, now, 1);
            Pins = now;
        }

        private static void Edges(Device device, byte now, int select_pin)
        {
            bool was = (Pins >> select_pin & 1) == 0;
            bool selected = (now >> select_pin & 1) == 0;
            bool sck = (Pins & 0x04) != 0, sck_now = (now & 0x04) != 0;

            if (selected && !was) device.Select();
            else if (!selected && was) device.Deselect();
            else if (selected && !sck && sck_now) device.Rise((now & 0x10) != 0);
            else if (selected && sck && !sck_now) Miso = device.Fall();
        }

        /* Flash commands */
        private static byte FlashReply(List<byte> rx, int n)
        {
            if (rx[0] == 0x9F) return n <= 2 ? FlashID[n - 1] : (byte)0;
            if (rx[0] == 0xD7) return 0x80;         // ready; every operation finishes at once
            return 0xFF;
        }

        private static void FlashExecute(List<byte> rx)
        {
            if (rx.Count < 4) return;
            int pages = Flash.Length / PageSize;
            int address = rx[1] << 16 | rx[2] << 8 | rx[3];
            int page = address >> 9 & (pages - 1);      // bits 18-9 (1024 pages) or 20-9 (4096)

            if (rx[0] == 0xC7 && rx[1] == 0x94 && rx[2] == 0x80 && rx[3] == 0x9A)
                Erase(0, pages);
            else if (rx[0] == 0x7C && page < 8)
                Erase(0, 8);                                            // sector 0a
            else if (rx[0] == 0x7C && page < SectorPages)
                Erase(8, SectorPages - 8);                              // sector 0b
            else if (rx[0] == 0x7C)
                Erase(page / SectorPages * SectorPages, SectorPages);
            else if (rx[0] == 0x84)
                for (int i = 4; i < rx.Count; i++)
                    buffer1[((address & 0x1FF) + i - 4) % PageSize] = rx[i];
            else if (rx[0] == 0x88)
                // programming without built-in erase only clears bits
                for (int i = 0; i < PageSize; i++)
                    Flash[page * PageSize + i] &= buffer1[i];
        }

        private static void Erase(int first_page, int count)
        {
            for (int i = first_page * PageSize; i < (first_page + count) * PageSize; i++)
                Flash[i] = 0xFF;
        }

        /* FPGA frames: address, op (2 write, 1 read), 4 data bytes MSB first */
        private static byte FpgaReply(List<byte> rx, int n)
        {
            if (n < 2 || rx[1] != 1) return 0;
            int value = Registers[rx[0]];
            if (rx[0] == 0x00) value = unchecked((int)0xAFFE0001);    // the test design's version
            if (rx[0] == 0x02 || rx[0] == 0x03) value = Registers[0x04] & 0x7FFF;   // pins looped back
            return (byte)(value >> 8 * (5 - n));
        }

        private static void FpgaExecute(List<byte> rx)
        {
            if (rx.Count >= 6 && rx[1] == 2)
                Registers[rx[0]] = rx[2] << 24 | rx[3] << 16 | rx[4] << 8 | rx[5];
        }

        /* One SPI device: the bytes received since it was selected */
        private class Device
        {
            private readonly List<byte> rx = new List<byte>();
            private readonly Func<List<byte>, int, byte> reply;    // the byte put out at position n
            private readonly Action<List<byte>> execute;
            private int bits;
            private int shift;

            public Device(Func<List<byte>, int, byte> reply, Action<List<byte>> execute)
            {
                this.reply = reply;
                this.execute = execute;
            }

            public void Select()
            {
                rx.Clear();
                bits = 0;
            }

            public void Deselect()
            {
                execute(rx);
            }

            public void Rise(bool mosi)
            {
                shift = shift << 1 | (mosi ? 1 : 0);
                if (++bits % 8 == 0) rx.Add((byte)shift);
            }

            public bool Fall()
            {
                if (bits < 8) return true;
                return (reply(rx, bits / 8) >> (7 - bits % 8) & 1) != 0;
            }
        }
    }
}
