// Stand-in for the AT91SAM9260 / AT91SAM9G20 board and its boot monitor on the USB serial port:
// a sparse byte memory that answers the monitor commands as SAMBADLL sends them, and acts out the
// NOR flash applet's erase and write commands. It runs no applet or user code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using IOPort_API.Comm;

namespace Stubs
{
    public class SambaBoard : IPrinterConnection
    {
        const uint FlashBlockSize = 0x10000;

        readonly Dictionary<uint, byte> memory = new Dictionary<uint, byte>();
        readonly Queue<byte> reply = new Queue<byte>();
        bool binaryMode;
        uint? rawAddress;
        uint payloadAddress, payloadLeft;

        public SambaBoard(uint chipId)
        {
            SetWord(0xFFFFF240, chipId);
        }

        public void Write(byte[] buffer)
        {
            Write(buffer, 0, buffer.Length);
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            if (payloadLeft > 0)
            {
                for (int i = 0; i < count && payloadLeft > 0; i++, payloadLeft--)
                    memory[payloadAddress++] = buffer[offset + i];
                return;
            }
            if (rawAddress.HasValue)
            {
                for (int i = 0; i < count; i++)
                    memory[(uint)(rawAddress.Value + i)] = buffer[offset + i];
                rawAddress = null;
                return;
            }
            if (count == 4)
            {
                rawAddress = (uint)(buffer[offset] << 24 | buffer[offset + 1] << 16 | buffer[offset + 2] << 8 | buffer[offset + 3]);
                return;
            }

            string text = Encoding.ASCII.GetString(buffer, offset, count);
            string[] args = text.Substring(1, text.IndexOf('#') - 1).Split(',');
            uint addr = args[0].Length > 0 ? uint.Parse(args[0], NumberStyles.HexNumber) : 0;
            uint value = args.Length > 1 ? uint.Parse(args[1], NumberStyles.HexNumber) : 0;
            // Only N, W, w, S and G are acted on here; other SAM-BA monitor commands, such as V
            // for the version, get no reply, where the real monitor answers them.
            switch (text[0])
            {
                case 'N':
                    if (!binaryMode)
                    {
                        binaryMode = true;
                        reply.Enqueue((byte)'\n');
                        reply.Enqueue((byte)'\r');
                    }
                    break;
                case 'W':
                    SetWord(addr, value);
                    break;
                case 'w':
                    for (uint i = 0; i < value; i++)
                        reply.Enqueue(Get(addr + i));
                    break;
                case 'S':
                    payloadAddress = addr;
                    payloadLeft = value;
                    break;
                case 'G':
                    Run(addr);
                    break;
            }
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            if (rawAddress.HasValue)
            {
                for (int i = 0; i < count; i++)
                    buffer[offset + i] = Get((uint)(rawAddress.Value + i));
                rawAddress = null;
                return count;
            }
            int n = 0;
            for (; n < count && reply.Count > 0; n++)
                buffer[offset + n] = reply.Dequeue();
            return n;
        }

        // The flash applet's mailbox: command at +0x04, arguments from +0x0C, result at +0x0C.
        void Run(uint applet)
        {
            switch (GetWord(applet + 0x04))
            {
                case 8:
                    uint block = GetWord(applet + 0x0C) & ~(FlashBlockSize - 1);
                    for (uint i = 0; i < FlashBlockSize; i++)
                        memory[block + i] = 0xFF;
                    SetWord(applet + 0x0C, FlashBlockSize);
                    break;
                case 2:
                    uint source = GetWord(applet + 0x0C), size = GetWord(applet + 0x10), target = GetWord(applet + 0x14);
                    for (uint i = 0; i < size; i++)
                        memory[target + i] = (byte)(Get(target + i) & Get(source + i));
                    SetWord(applet + 0x0C, size);
                    break;
            }
        }

        byte Get(uint addr)
        {
            byte value;
            return memory.TryGetValue(addr, out value) ? value : (byte)0;
        }

        uint GetWord(uint addr)
        {
            return (uint)(Get(addr) | Get(addr + 1) << 8 | Get(addr + 2) << 16 | Get(addr + 3) << 24);
        }

        void SetWord(uint addr, uint value)
        {
            for (int i = 0; i < 4; i++)
                memory[addr + (uint)i] = (byte)(value >> (8 * i));
        }
    }
}
