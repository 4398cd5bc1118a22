/*
 * Declares the firmware image kinds, chip models and SAM binary stages as enums, along with two
 * packed structs that marshal byte for byte to an image header and a burn command. Fixed-length
 * arrays inside the structs are marshaled inline. Enum members are numbered in declaration order.
 */
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Management;


namespace BelsaVia
{
    //定义固件的类型
    public enum BinType : byte
    {
        /// <summary>
        /// Backed by byte, so each value casts to one byte; numbering starts at 1, leaving 0
        /// unnamed.
        /// </summary>
        BootStrap = 1,
        Boot = 2,
        Firmware = 3,
        Font = 4,
    };

    public enum TELTAREXChipType
    {
        /// <summary>
        /// Chip_None is 0, the default value of an unset field of this type.
        /// </summary>
        Chip_None,
        Chip_9260,
        Chip_9G20,
    };

    public enum TELTAREXSamBin
    {
        SamBin_Lowlevelinit,
        SamBin_Extram,
        SamBin_Burn,
    };


    //定义Atmel Flash固件头结构体
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct BinHead
    {
        /// <summary>
        /// Pack = 1 leaves no padding, so fields sit back to back and the header marshals to 64
        /// bytes: 32 bytes of scalars up to datacrc32, then 4 + 4 + 20 + 4.
        /// </summary>
        public uint magic;
        public byte type;
        public byte subtype;
        public byte compress;
        public byte reserve1;
        public uint flashaddr;
        public uint flashbackupaddr;
        public uint memoryaddr;
        public uint size;
        public uint uncompresssize;
        public uint datacrc32;

        /// <summary>
        /// Two ushorts marshal inline as 4 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public ushort[] reserve2;
        public ushort companyid;
        public ushort productid;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
        public byte[] version;
        /// <summary>
        /// headcrc32 is the last field, at byte offset 60.
        /// </summary>
        public uint headcrc32;
    }

    //定义Atmel燃烧固件命令结构体
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct BinCommand
    {
        /// <summary>
        /// Marshals to 20 + 2 + 8 = 30 bytes with no padding.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
        public byte[] command;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public byte[] count;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] size;
    }
}
