/*
 * Runs a flashing session against a board through one shared SAMBADLL. TELTAREX_init opens the
 * monitor and identifies the chip, which also picks the applet file names. It then loads and runs
 * the low-level-init applet and the external-RAM applet from the given folder. Burning loads the
 * flash applet at 0x20000000 and drives it for each image through words at fixed offsets: write
 * the parameters, jump, then read the results. The remaining public methods pass raw reads,
 * writes, code downloads and jumps straight to SAMBADLL, and TELTAREX_release clears the session.
 */
using System;
using System.Collections.Generic;
using System.IO;


using System.Runtime.InteropServices;
using System.Windows.Forms;
using IOPort_API.Comm;
using Common_Method;
using Common_Method.Properties;

namespace BelsaVia
{
    /// <summary>
    /// All state is static, so only one board session exists at a time; TELTAREX_init must run
    /// before any other call.
    /// </summary>
    public class TELTAREX_Control
    {
        private static int err_code = 0;

        /// <summary>
        /// Bits cleared by this mask are ignored when the chip ID word is matched in GetChipID.
        /// </summary>
        const UInt32 DBGU_CIDR_MASK = 0xFFF0FFE0;
        const UInt32 CPU_AM9260 = 0x019803A2;
        const UInt32 CPU_AM9G20 = 0x019905A1;

        /// <summary>
        /// Null until TELTAREX_init runs and again after TELTAREX_release.
        /// </summary>
        static SAMBADLL dll;
        static TELTAREXChipType chipType;
        /// <summary>
        /// The applet folder with a trailing backslash. TELTAREX_init sets it before any applet is
        /// loaded.
        /// </summary>
        static string samBin_path;

        /// <summary>
        /// Reads the word at 0xFFFFF240, stores the outcome in chipType and also returns it. A
        /// failed read gives Chip_None.
        /// </summary>
        static TELTAREXChipType GetChipID()
        {
            Int32 data = 0;
            if (dll.Read_Int(ref data, 0xFFFFF240))
            {
                // Both sides are masked, so ignored bits cannot break a match. For example,
                // 0x019803A5 & 0xFFF0FFE0 = 0x019003A0, which equals the masked CPU_AM9260, while
                // the masked CPU_AM9G20 is 0x019005A0.
                switch ((UInt32)data & DBGU_CIDR_MASK)
                {
                    // Besides the chip type, a match selects the three applet file names that
                    // TELTAREX_DownloadSamBin later loads.
                    case CPU_AM9260 & DBGU_CIDR_MASK:
                        chipType = TELTAREXChipType.Chip_9260;
                        lowlevelinit_bin = "applet-lowlevelinit-at91sam9260.bin";
                        extram_bin = "applet-extram-at91sam9260.bin";
                        burn_bin = "applet-norflash-at91sam9260.bin";
                        break;
                    case CPU_AM9G20 & DBGU_CIDR_MASK:
                        chipType = TELTAREXChipType.Chip_9G20;
                        lowlevelinit_bin = "applet-lowlevelinit-at91sam9g20.bin";
                        extram_bin = "applet-extram-at91sam9g20.bin";
                        burn_bin = "applet-norflash-at91sam9g20.bin";
                        break;
                    // An unknown ID leaves the applet file names as they were set before.
                    default:
                        chipType = TELTAREXChipType.Chip_None;
                        break;
                }
            }
            else
            {
                chipType = TELTAREXChipType.Chip_None;
            }
            return chipType;
        }

        /// <summary>
        /// Runs one erase step through the flash applet already loaded at 0x20000000. It writes 8
        /// into the word at 0x20000004 and the flash address into 0x2000000C, jumps to the applet,
        /// and reads the result from 0x2000000C. A nonzero result means success and is passed out
        /// as the block size; zero means failure with maxsize set to 0.
        /// </summary>
        public static bool Erase_Norflash(UInt32 flashaddr, out UInt32 maxsize)
        {
            int err = 0;
            dll.Write_Int(8, 0x20000004);
            dll.Write_Int((int)flashaddr, 0x2000000C);

            dll.GoToAddress(0x20000000);

            // These two values are overwritten by the next read and are not checked.
            dll.Read_Int(ref err, 0x20000004);
            dll.Read_Int(ref err, 0x20000008);

            //check if query is successful:
            dll.Read_Int(ref err, 0x2000000C);
            if (0 == err)
            {
                maxsize = 0;
                return false;
            }
            //with query in result, return the max_size of flash
            maxsize = (UInt32)err;
            return true;
        }

        public static bool Write_Norflash(UInt32 flashaddr, byte[] array, UInt32 offset, UInt32 dataoffset, int writesize, UInt32 addr)
        {
            int err = 0;

            // The chunk is first staged in RAM at addr, and then the applet is given its address,
            // length and flash target.
            dll.Write_Data(addr, array, (int)offset, writesize);

            dll.Write_Int(2, 0x20000004);
            dll.Write_Int((int)addr, 0x2000000C);
            dll.Write_Int(writesize, 0x20000010);
            // The target is flashaddr plus the chunk's position past the skipped bytes. With
            // flashaddr 0, a header of size H as dataoffset and offset H + 0x10000, the chunk goes
            // to flash address 0x10000.
            dll.Write_Int((int)(flashaddr + offset - dataoffset), 0x20000014);
            dll.GoToAddress(0x20000000);

            dll.Read_Int(ref err, 0x20000004);
            dll.Read_Int(ref err, 0x20000008);

            //check if write is successful:
            dll.Read_Int(ref err, 0x2000000C);
            // Success means the applet reported back exactly writesize.
            if (writesize != err)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the whole file with one Read call and sends it to addr with one Write_Data. A
        /// missing file makes the FileStream constructor throw FileNotFoundException to the caller.
        /// </summary>
        private static void download_File2Memory(string file_name, UInt32 addr)
        {
            FileStream fs = new FileStream(file_name, FileMode.Open, FileAccess.Read, FileShare.None, 2048, false);
            using (BinaryReader br = new BinaryReader(fs))
            {
                Byte[] data = new Byte[fs.Length];
                br.Read(data, 0, data.Length);
                dll.Write_Data(addr, data, data.Length);
            }
            fs.Close();
        }

        private static bool download_File2Norflash(Byte[] array)
        {
            // Staging RAM where each chunk is placed before the applet copies it into flash.
            uint DataBufferAddr = 0x20003924;
            uint flashaddr, offset, blocksize;
            int writeSize;
            UInt32 flashMaxBlockSize = 0;
            bool written = true;
            // The image begins with a BinHead, whose flashaddr and size drive both loops below.
            BinHead header = (BinHead)ConvertFunction.ByteArrayToStructure(array, typeof(BinHead), 0);
            flashaddr = header.flashaddr;
            // Flash address 0 means the header is skipped and only the payload is written. Any
            // other address writes the header and the payload together, starting at that address.
            if (0 == flashaddr)
            {
                offset = (UInt32)Marshal.SizeOf(typeof(BinHead));
            }
            else
            {
                offset = 0;
            }
            // The length counted from the start of the array, header included: a size of 0x18000
            // gives 0x18000 + H.
            blocksize = (UInt32)(header.size + Marshal.SizeOf(typeof(BinHead)));

            Console.WriteLine("Type:{0:0}, Flash Addr:0x{1:X8}, Offset={2:0}, Total Size:{3:0}", header.type, header.flashaddr, offset, blocksize);

            Console.WriteLine("+Erase Flash:");
            // The step is the block size the previous erase reported, so each block's size sets
            // where the next erase begins; a failed erase reports no size and ends the burn.
            for (UInt32 i = flashaddr; i < (flashaddr + blocksize - offset); i += flashMaxBlockSize)
            {
                // With flashaddr 0, offset H and size 0x18000, the erase covers 0 to 0x18000. If
                // each block is reported as 0x10000, erases happen at 0 and at 0x10000.
                if (false == Erase_Norflash(i, out flashMaxBlockSize))
                {
                    Console.WriteLine(" Addr:0x{0:X8}, Erase Fail...", i);
                    string msg = string.Format("Addr:0x{0:X8}, Erase Fail...", i);
                    MessageBox.Show(msg, Resources.MSG_ERROR, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
                else
                {
                    Console.WriteLine(" Addr:0x{0:X8}, flash block size={1}", i, flashMaxBlockSize);
                }
            }
            Console.WriteLine("-Erase Flash.");

            Console.WriteLine("+Write Flash:");
            // Writes in chunks of the last reported erase block size, for example 0x10000; a
            // failed chunk is shown to the user, writing carries on and the burn then fails.
            for (UInt32 i = offset; i < blocksize; i += flashMaxBlockSize)
            {
                // The last chunk is shortened: 0x18000 payload bytes with 0x10000 blocks give
                // chunks of 0x10000 and then 0x8000.
                writeSize = (int)Math.Min(flashMaxBlockSize, blocksize - i);
                if (false == Write_Norflash(flashaddr, array, i, offset, writeSize, DataBufferAddr))
                {
                    Console.WriteLine(" Addr:0x{0:X8}, Data Index:0x{1:X8}, Size:0x{2:X8}, Write Fail...", flashaddr + i - offset, i, writeSize);
                    string msg = string.Format("Addr:0x{0:X8}, Data Index:0x{1:X8}, Size:0x{2:X8}, Write Fail...", flashaddr + i - offset, i, writeSize);
                    MessageBox.Show(msg, Resources.MSG_ERROR, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    written = false;
                }
                else
                {
                    Console.WriteLine(" Addr:0x{0:X8}, Data Index:0x{1:X8}, Size:0x{2:X8}", flashaddr + i - offset, i, writeSize);
                }
            }
            Console.WriteLine("-Write Flash.");
            return written;
        }

        public static bool IsTeltarexDevice(string portName, string portInfo)
        {
            return SAMBADLL.IsTeltarexDevice(portName, portInfo);
        }

        static string lowlevelinit_bin;
        static string extram_bin;
        static string burn_bin;

        /// <summary>
        /// Picks the file and load address for the requested applet, loads it, writes its parameter
        /// words, runs it and waits for it to finish. The file names come from GetChipID, so this
        /// needs a successful chip check first. It returns false only for a samBin value not listed
        /// here.
        /// </summary>
        static bool TELTAREX_DownloadSamBin(TELTAREXSamBin samBin)
        {
            Int32 value = 0;
            UInt32 applet_addr;
            string samBinFile;
            switch (samBin)
            {
                case TELTAREXSamBin.SamBin_Lowlevelinit:
                    samBinFile = lowlevelinit_bin;
                    applet_addr = 0x00200000;
                    break;
                case TELTAREXSamBin.SamBin_Extram:
                    samBinFile = extram_bin;
                    applet_addr = 0x00200000;
                    break;
                case TELTAREXSamBin.SamBin_Burn:
                    samBinFile = burn_bin;
                    applet_addr = 0x20000000;
                    break;
                default:
                    return false;
            }

            if (TELTAREXChipType.Chip_9G20 == chipType)
            {
                dll.Write_Int(0x100, 0xFFFFF400);
            }
            download_File2Memory(samBin_path + samBinFile, applet_addr);

            // These words are written after the load so that they replace the file's own contents
            // at those offsets.
            dll.Write_Int(0x00, applet_addr + 0x04);
            dll.Write_Int(0x00, applet_addr + 0x0C);
            dll.Write_Int(0x04, applet_addr + 0x10);
            // Only the low-level-init and external-RAM applets get extra words from 0x14 on. The
            // flash applet gets none here, because Erase_Norflash and Write_Norflash fill its
            // words on each call.
            switch (samBin)
            {
                case TELTAREXSamBin.SamBin_Lowlevelinit:
                    dll.Write_Int(0x00, applet_addr + 0x14);
                    dll.Write_Int(0x00, applet_addr + 0x18);
                    dll.Write_Int(0x00, applet_addr + 0x1C);
                    break;
                case TELTAREXSamBin.SamBin_Extram:
                    dll.Write_Int(0x01, applet_addr + 0x14);  //re-initialize Extram (SAM-ICE may have already initialized Extram, buggy)
                    dll.Write_Int(0x00, applet_addr + 0x18);
                    dll.Write_Int(0x10, applet_addr + 0x1C);
                    dll.Write_Int(0x00, applet_addr + 0x20);
                    break;
                case TELTAREXSamBin.SamBin_Burn:
                    break;
            }

            dll.GoToAddress(applet_addr);
            // Each of these reads overwrites value, and none is checked.
            dll.Read_Int(ref value, applet_addr + 0x04);
            dll.Read_Int(ref value, applet_addr + 0x08);

            dll.Read_Int(ref value, applet_addr + 0x0C);

            dll.Read_Int(ref value, applet_addr + 0x10);

            dll.Read_Int(ref value, applet_addr + 0x14);

            // Waits for the applet to clear its word at 0x18. The read repeats with no limit on
            // the count, so the call returns only once zero is read.
            do
            {
                dll.Read_Int(ref value, applet_addr + 0x18);
            } while (value != 0);
            return true;
        }

        /// <summary>
        /// SAMBADLL.Close does nothing, so only the fields are reset and the connection itself
        /// stays open. After this, methods that use dll without checking it throw
        /// NullReferenceException.
        /// </summary>
        public static void TELTAREX_release()
        {
            dll.Close();
            dll = null;
            chipType = TELTAREXChipType.Chip_None;
        }

        /// <summary>
        /// Steps run in a fixed order: open and prompt check, chip ID (which picks the file names),
        /// path, low-level-init applet, then external-RAM applet. Any failure sets message, shows a
        /// box if asked and returns false. Failures after Open also release the session. On
        /// success, message is empty.
        /// </summary>
        public static bool TELTAREX_init(IPrinterConnection connection, string bin_path, bool showException, out string message)
        {
            dll = new SAMBADLL();
            if (!dll.Open(connection))
            {
                message = Resources.MSG_PORT_OPEN_FAIL;
                if (showException)
                    MessageBox.Show(Resources.MSG_PORT_OPEN_FAIL, Resources.MSG_ERROR, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            if (TELTAREXChipType.Chip_None == GetChipID())
            {
                message = Resources.MSG_CHIP_ID_ERROR;
                if (showException)
                    MessageBox.Show(Resources.MSG_CHIP_ID_ERROR, Resources.MSG_ERROR, MessageBoxButtons.OK, MessageBoxIcon.Error);
                TELTAREX_release();
                return false;
            }

            // The backslash is appended unconditionally, so a bin_path that already ends in one
            // gets two.
            samBin_path = bin_path + @"\";
            if (false == TELTAREX_DownloadSamBin(TELTAREXSamBin.SamBin_Lowlevelinit))
            {
                string msg = string.Format(Resources.FORMAT_DOWNLOAD_FILE_FAIL, lowlevelinit_bin);
                message = msg;
                if (showException)
                    MessageBox.Show(msg, Resources.MSG_ERROR, MessageBoxButtons.OK, MessageBoxIcon.Error);
                TELTAREX_release();
                return false;
            }

            if (false == TELTAREX_DownloadSamBin(TELTAREXSamBin.SamBin_Extram))
            {
                string msg = string.Format(Resources.FORMAT_DOWNLOAD_FILE_FAIL, extram_bin);
                message = msg;
                if (showException)
                    MessageBox.Show(msg, Resources.MSG_ERROR, MessageBoxButtons.OK, MessageBoxIcon.Error);
                TELTAREX_release();
                return false;
            }

            dll.Write_Int(0x04000000, 0xFFFFF410);
            dll.Write_Int(0x04000000, 0xFFFFF430);

            Int32 data = 0;
            // Reads 64 words (256 bytes) from 0x00200000 and discards every value. A failed read
            // only shows SAMBADLL's message and does not stop init.
            for (UInt32 i = 0x00200000; i < 0x00200000 + 256; i += 4)
            {
                dll.Read_Int(ref data, i);
            }

            message = "";
            return true;
        }

        /// <summary>
        /// Without a session or a known chip, it returns false with an empty message and shows no
        /// box. A failed download releases the session.
        /// </summary>
        public static bool TELTAREX_Download_burn_bin(bool showException, out string message)
        {
            message = "";
            if (null == dll || TELTAREXChipType.Chip_None == chipType)
            {
                return false;
            }
            if (false == TELTAREX_DownloadSamBin(TELTAREXSamBin.SamBin_Burn))
            {
                string msg = string.Format(Resources.FORMAT_DOWNLOAD_FILE_FAIL, burn_bin);
                message = msg;
                if (showException)
                    MessageBox.Show(msg, Resources.MSG_ERROR, MessageBoxButtons.OK, MessageBoxIcon.Error);
                TELTAREX_release();
                return false;
            }
            return true;
        }

        public static bool TELTAREX_burn_bin(Queue<Byte[]> queueBuffer, bool showException, out string message)
        {
            if (false == TELTAREX_Download_burn_bin(showException, out message))
                return false;

            foreach (Byte[] array in queueBuffer)
            {
                if (Marshal.SizeOf(typeof(BinCommand)) == array.Length)
                {

                }
                else
                {
                    // Each buffer whose length differs from a BinCommand is burned as a
                    // BinHead-led image. The first failure returns false and skips the rest.
                    // message stays empty in that case, since download_File2Norflash has already
                    // shown its error in a box.
                    if (false == download_File2Norflash(array))
                        return false;
                }
            }
            return true;
        }

        public static void TELTAREX_download_code(byte[] array, int offset, uint addr)
        {
            // Sends array from offset to its end as a single block write to addr.
            dll.Write_Data(addr, array, offset, array.Length - offset);
        }

        public static void TELTAREX_download_code(string code_file)
        {
            // Loads the file at 0x20000000, the same place the flash applet runs from, so whatever
            // applet is there gets overwritten.
            download_File2Memory(code_file, 0x20000000);
        }

        public static void TELTAREX_code_start(uint addr)
        {
            // Jumps without waiting for any reply.
            dll.GoToAddress(addr);
        }

        public static void TELTAREX_code_start()
        {
            dll.GoToAddress(0x20000000);
        }

        public static int TELTAREX_read_int8(UInt32 addr, ref byte read_b)
        {
            // These wrappers drop the bool from SAMBADLL, so a failure shows only as its message
            // box, and the ref value keeps its old contents.
            dll.Read_Byte(ref read_b, addr);
            return err_code;
        }

        public static int TELTAREX_read_int16(UInt32 addr, ref short read_s)
        {
            dll.Read_Short(ref read_s, addr);
            return err_code;
        }

        public static int TELTAREX_read_int32(UInt32 addr, ref Int32 read_i)
        {
            dll.Read_Int(ref read_i, addr);
            return err_code;
        }

        public static int TELTAREX_read_data(UInt32 addr, ref byte[] read_data, UInt32 read_size)
        {
            // read_size bytes are written into the existing array from index 0; the array itself
            // is not replaced.
            dll.Read_Data(addr, read_data, (int)read_size);
            return err_code;
        }

        public static int TELTAREX_write_int8(uint addr, byte write_b)
        {
            // As with the reads, the success flag from SAMBADLL is not passed back to the caller.
            dll.Write_Byte(write_b, addr);
            return err_code;
        }

        public static int TELTAREX_write_int16(uint addr, short write_s)
        {
            dll.Write_Short(write_s, addr);
            return err_code;
        }

        public static int TELTAREX_write_int32(uint addr, Int32 write_i)
        {
            dll.Write_Int(write_i, addr);
            return err_code;
        }

        public static int TELTAREX_write_data(uint addr, byte[] read_data, UInt32 read_size)
        {
            // read_size bytes from the start of read_data go out as one block write, which
            // Write_Data splits into pieces of 2048 bytes.
            dll.Write_Data(addr, read_data, (int)read_size);
            return err_code;
        }
    }
}
