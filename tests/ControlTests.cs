/*
 * Drives TELTAREX_Control end to end against SambaBoard, an in-memory board. Most tests open a
 * session with Init over a fresh board and the applet folder built in the constructor, exercise
 * one part of the API, and close with TELTAREX_release. Results are checked by reading board
 * memory back through the same session. Recorder wraps a SambaBoard to capture the text written to
 * it, so the start tests can assert on the command sent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using IOPort_API.Comm;
using Stubs;
using Xunit;

namespace BelsaVia.Tests
{
    public class ControlTests
    {
        /// <summary>
        /// Chip ID words the board exposes. Chip9260 makes init pick the at91sam9260 applets, and
        /// Chip9G20 the at91sam9g20 ones.
        /// </summary>
        const uint Chip9260 = 0x019803A2, Chip9G20 = 0x019905A1;

        /// <summary>
        /// xUnit builds a new ControlTests for each test, so every test gets its own folder name
        /// and applet files never clash between tests.
        /// </summary>
        readonly string applets = Path.Combine(Path.GetTempPath(), "belsavia-" + Guid.NewGuid().ToString("N"));

        // Applet files whose first word tells the chip and the applet apart; the flash applet's
        // word at +0x18 stays zero, which ends the wait after it is started.
        public ControlTests()
        {
            Directory.CreateDirectory(applets);
            string[] names = { "lowlevelinit", "extram", "norflash" };
            // The file for applet index i and a chip holds {i + 1, chip[8], 0, 0}. For example,
            // applet-extram-at91sam9g20.bin is {2, 'g', 0, 0}, because chip[8] of "at91sam9g20" is
            // 'g'.
            foreach (string chip in new[] { "at91sam9260", "at91sam9g20" })
                for (int i = 0; i < names.Length; i++)
                    File.WriteAllBytes(Path.Combine(applets, "applet-" + names[i] + "-" + chip + ".bin"), new byte[] { (byte)(i + 1), (byte)chip[8], 0, 0 });
        }

        /// <summary>
        /// Fails the test unless init reports success with an empty message.
        /// </summary>
        void Init(IPrinterConnection board)
        {
            string message;
            Assert.True(TELTAREX_Control.TELTAREX_init(board, applets, false, out message));
            Assert.Equal("", message);
        }

        /// <summary>
        /// Header is 64 bytes, with the flash address at offset 8 and the data length at offset 20,
        /// both in BitConverter's byte order. The data byte at image index i is (byte)(i * 7), so
        /// Image(0, 100) is 164 bytes and its first data byte is 448 mod 256 = 0xC0.
        /// </summary>
        static byte[] Image(uint flashaddr, int dataLength)
        {
            byte[] image = new byte[64 + dataLength];
            BitConverter.GetBytes(flashaddr).CopyTo(image, 8);
            BitConverter.GetBytes(dataLength).CopyTo(image, 20);
            for (int i = 64; i < image.Length; i++)
                image[i] = (byte)(i * 7);
            return image;
        }

        static byte[] Read(uint addr, int size)
        {
            byte[] data = new byte[size];
            TELTAREX_Control.TELTAREX_read_data(addr, ref data, (uint)size);
            return data;
        }

        [Theory]
        [InlineData(Chip9260, '2')]
        [InlineData(Chip9G20, 'g')]
        public void Init_LoadsTheChipsApplets(uint chipId, char chip)
        {
            Init(new SambaBoard(chipId));
            int word = 0;
            // The word at 0x00200000 holds the extram applet's first four bytes read
            // little-endian: for the 9260 that is 2 | '2' << 8 = 0x3202.
            TELTAREX_Control.TELTAREX_read_int32(0x00200000, ref word);
            TELTAREX_Control.TELTAREX_release();
            Assert.Equal(2 | chip << 8, word);
        }

        [Fact]
        public void Init_UnknownChip_FailsAndReleases()
        {
            string message;
            Assert.False(TELTAREX_Control.TELTAREX_init(new SambaBoard(0x12345678), applets, false, out message));
            Assert.Equal("The chip ID is not a known chip.", message);
            // The failed init leaves no session, so code_start throws NullReferenceException
            // instead of sending a command.
            Assert.Throws<NullReferenceException>(() => TELTAREX_Control.TELTAREX_code_start());
        }

        [Fact]
        public void DownloadBurnBin_WithoutSession_ReturnsFalse()
        {
            string message;
            // No Init precedes this call and the other tests release their sessions, so the call
            // meets no session and must report false.
            Assert.False(TELTAREX_Control.TELTAREX_Download_burn_bin(false, out message));
        }

        [Fact]
        public void BurnBin_FlashesEachImage()
        {
            Init(new SambaBoard(Chip9260));
            byte[] twoBlocks = Image(0x10008000, 0x10000), atZero = Image(0, 100);
            string message;
            // The queue holds three entries. The first is a 30-byte array, too short for a 64-byte
            // header. The second, twoBlocks, spans 0x10008000 to 0x10018040, crossing two 64 KiB
            // flash blocks. The third is 100 data bytes at address 0.
            Assert.True(TELTAREX_Control.TELTAREX_burn_bin(new Queue<byte[]>(new[] { new byte[30], twoBlocks, atZero }), false, out message));

            // A header with a flash address lands with its data; at address 0 only the data does.
            Assert.Equal(twoBlocks, Read(0x10008000, twoBlocks.Length));
            Assert.Equal(atZero.Skip(64).ToArray(), Read(0, 100));
            // Byte 100 lies past the data but inside the block erased at 0, so it reads 0xFF, the
            // erased value the board fills in.
            Assert.Equal(0xFF, Read(100, 1)[0]);
            TELTAREX_Control.TELTAREX_release();
        }

        [Fact]
        public void Memory_ReadsBackWhatIsWritten()
        {
            Init(new SambaBoard(Chip9260));
            // Each write uses its own width and address so each read-back checks one size; -2
            // checks a negative 32-bit round trip.
            TELTAREX_Control.TELTAREX_write_int8(0x20001000, 0xA5);
            TELTAREX_Control.TELTAREX_write_int16(0x20001002, 0x1234);
            TELTAREX_Control.TELTAREX_write_int32(0x20001004, -2);
            TELTAREX_Control.TELTAREX_write_data(0x20001010, new byte[] { 9, 8, 7, 6, 5 }, 5);

            byte b = 0;
            short s = 0;
            int i = 0;
            TELTAREX_Control.TELTAREX_read_int8(0x20001000, ref b);
            TELTAREX_Control.TELTAREX_read_int16(0x20001002, ref s);
            TELTAREX_Control.TELTAREX_read_int32(0x20001004, ref i);
            Assert.Equal(0xA5, b);
            Assert.Equal(0x1234, s);
            Assert.Equal(-2, i);
            Assert.Equal(new byte[] { 9, 8, 7, 6, 5 }, Read(0x20001010, 5));
            TELTAREX_Control.TELTAREX_release();
        }

        [Fact]
        public void Code_IsDownloadedAndStarted()
        {
            // Recorder forwards to a SambaBoard, so memory reads still work while the sent text is
            // logged.
            Recorder board = new Recorder();
            Init(board);
            string file = Path.Combine(applets, "code.bin");
            File.WriteAllBytes(file, new byte[] { 1, 2, 3, 4 });

            // The file overload is expected to place the file's four bytes at 0x20000000, as the
            // first read-back checks.
            TELTAREX_Control.TELTAREX_download_code(file);
            TELTAREX_Control.TELTAREX_download_code(new byte[] { 0, 0, 5, 6 }, 2, 0x20000100);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, Read(0x20000000, 4));
            Assert.Equal(new byte[] { 5, 6 }, Read(0x20000100, 2));

            TELTAREX_Control.TELTAREX_code_start(0x20000100);
            // The last text sent must be the monitor go command: G, the address in hex, then '#',
            // which SambaBoard parses as a start request.
            Assert.EndsWith("G20000100#", board.Sent.ToString());
            // Without an argument, start uses 0x20000000, the address the file download used.
            TELTAREX_Control.TELTAREX_code_start();
            Assert.EndsWith("G20000000#", board.Sent.ToString());
            TELTAREX_Control.TELTAREX_release();
        }

        // A board that keeps the text of what is written to it.
        class Recorder : IPrinterConnection
        {
            /// <summary>
            /// Chip9260, so Init's chip check passes.
            /// </summary>
            readonly SambaBoard board = new SambaBoard(Chip9260);
            public readonly StringBuilder Sent = new StringBuilder();

            public void Write(byte[] buffer)
            {
                Write(buffer, 0, buffer.Length);
            }

            public void Write(byte[] buffer, int offset, int count)
            {
                // Every write is decoded as ASCII, including binary payloads and 4-byte addresses,
                // so only the tail of the log is checked for commands.
                Sent.Append(Encoding.ASCII.GetString(buffer, offset, count));
                board.Write(buffer, offset, count);
            }

            public int Read(byte[] buffer, int offset, int count)
            {
                return board.Read(buffer, offset, count);
            }
        }
    }
}
