/*
 * Drives a board's serial boot monitor over an IPrinterConnection. Open stores the connection and
 * checks for the prompt, and every later call uses that stored connection, so Open must succeed
 * first. Word writes, block writes, word reads and jumps go out as ASCII commands: a letter, eight
 * hex digits and '#'. Byte access, short access and block reads instead send the address as four
 * raw bytes. Each method catches exceptions, shows a localized message box and returns false
 * rather than throwing. IsTeltarexDevice separately decides, from a port name or a PNP string,
 * whether a port belongs to the board.
 */
using IOPort_API.Comm;
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;

namespace BelsaVia
{
    class SAMBADLL
    {
        /// <summary>
        /// Matched as a substring of a lower-cased PNP device ID, so it must stay in lower case.
        /// </summary>
        private const string deviceID = @"vid_03eb&pid_6124";

        /// <summary>
        /// Set by Open and used by every read and write. Calls made before Open fail on the null
        /// reference and end in their catch blocks, which show a message and return false.
        /// </summary>
        public IPrinterConnection connection = null;  

        /// <summary>
        /// ASCII gives one byte per character, so each command buffer sized to the string's length
        /// is filled exactly.
        /// </summary>
        private Encoding encode = Encoding.ASCII;

        public SAMBADLL()
        {
        }

        /** Windows USB Serial NAME or PNP_Device_ID, For example: "COM21" 
                                                                   "USB\VID_03EB&PID_6124&MI_01\7&19B45E32&0&0001"
         */
        public static bool IsTeltarexDevice(string portName, string portInfo)
        {
            // A name starting with "COM" is looked up among the WMI serial ports. Any other input
            // is treated as a PNP device ID and searched directly; the USB path in the comment
            // above contains the ID once lower-cased.
            if (0 == portName.IndexOf("COM"))
            {
                List<SerialDeviceInfo> devices = GetSerialDeviceInfo.GetSerialDevices();
                foreach (SerialDeviceInfo device in devices)
                {
                    Console.WriteLine("Device ID: {0}, PNP Device ID: {1}, Description: {2}", device.DeviceID, device.PnpDeviceID, device.Description);

                    // Only the first port whose DeviceID equals portName exactly, case included,
                    // decides the result, and ports after it are not printed. If no port matches,
                    // the result is false.
                    if (portName.Equals(device.DeviceID))
                    {
                        // A null PNP ID becomes empty and so never matches.
                        string str = (device.PnpDeviceID ?? string.Empty).ToLower();
                        return str.Contains(deviceID);
                    }
                }
                return false;
            }
            else
            {
                string str = portInfo.ToLower();
                return str.Contains(deviceID);
            }
        }

        public bool Open(IPrinterConnection connection)
        {
            // The connection is kept even when the handshake below fails, so later calls still use
            // it.
            this.connection = connection;
            try
            {
                int recv;
                // The same three-byte buffer is sent whole, then its first two bytes are sent, and
                // then it receives the reply. Only the count of two bytes is checked, not the
                // bytes that came back.
                byte[] write = { (byte)'N', (byte)'#', 0x0A };
                connection.Write(write, 0, write.Length);  //flush the SAM-BA port						
                connection.Write(write, 0, 2);    //enter SAM-BA Monitor
                recv = connection.Read(write, 0, 2);   //read the prompt '>'
                if (2 != recv)
                {
                    MessageBox.Show(Common_Method.Properties.Resources.MSG_READ_DATA_ERROR, Common_Method.Properties.Resources.MSG_ERROR, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }				  
            }
            catch
            {
                MessageBox.Show(Common_Method.Properties.Resources.MSG_OPEN_FAIL, Common_Method.Properties.Resources.MSG_ERROR, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Does nothing; the connection is neither closed nor released here.
        /// </summary>
        public void Close()
        {
        }

        public bool WriteAddress(UInt32 addr)
        {
            try
            {
                // The address goes out as four raw bytes, most significant first: 0x20000004 is
                // sent as 20 00 00 04.
                byte[] address_b = new byte[4];
                address_b[0] = (byte)(addr >> 24);
                address_b[1] = (byte)(addr >> 16);
                address_b[2] = (byte)(addr >> 8);
                address_b[3] = (byte)(addr);
                connection.Write(address_b);
            }
            catch
            {
                MessageBox.Show(Common_Method.Properties.Resources.MSG_WRITE_ADDRESS_FAIL, Common_Method.Properties.Resources.MSG_ERROR, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            return true;
        }

        public bool Write_Byte(byte data, UInt32 addr)
        {
            try
            {
                // A failed WriteAddress has already shown its own message, so this returns without
                // showing a second one.
                if (false == WriteAddress(addr))
                    return false;

                byte[] data_b = new byte[1];
                data_b[0] = data;
                connection.Write(data_b);
            }
            catch
            {
                MessageBox.Show(Common_Method.Properties.Resources.MSG_WRITE_BYTE_FAIL, Common_Method.Properties.Resources.MSG_ERROR, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            return true;
        }

        public bool Write_Short(short data, UInt32 addr)
        {
            try
            {
                if (false == WriteAddress(addr))
                    return false;

                byte[] data_b = new byte[2];
                // High byte first: 0x1234 is sent as 12 34.
                data_b[0] = (byte)(data >> 8);
                data_b[1] = (byte)(data);
                connection.Write(data_b);
            }
            catch
            {
                MessageBox.Show(Common_Method.Properties.Resources.MSG_WRITE_SHORT_FAIL, Common_Method.Properties.Resources.MSG_ERROR, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            return true;
        }

        public bool Write_Int(int data, UInt32 addr)
        {
            try
            {
                // For data 8 at 0x20000004 this builds W20000004,00000008#. A negative value
                // prints as two's-complement hex, so -1 becomes FFFFFFFF. Data comes before the
                // address in the parameter list.
                string address_s = "W" + addr.ToString("X8") + "," + data.ToString("X8") + "#";
                byte[] address_b = new byte[address_s.Length];
                encode.GetBytes(address_s, 0, address_s.Length, address_b, 0); //Char to Byte
                connection.Write(address_b);
            }
            catch
            {
                MessageBox.Show(Common_Method.Properties.Resources.MSG_WRITE_INT_FAIL, Common_Method.Properties.Resources.MSG_ERROR, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            return true;
        }

        public bool Write_Data(UInt32 addr, byte[] data, int size)
        {
            return Write_Data(addr, data, 0, size);
        }

        public bool Write_Data(UInt32 addr, byte[] data, int offset, int size)
        {
            try
            {
                // The header announces the byte count, and the payload follows from data[offset]
                // in pieces of at most 2048 bytes. For example, size 5000 goes out as 2048, 2048
                // and 904 bytes. Size 0 sends only the header.
                string address_s = "S" + addr.ToString("X8") + "," + size.ToString("X8") + "#";
                byte[] address_b = new byte[address_s.Length];
                encode.GetBytes(address_s, 0, address_s.Length, address_b, 0); //Char to Byte
                connection.Write(address_b);

                for (int i = 0; i < size; i += 2048)
                {
                    int trans = Math.Min(2048, size - i);
                    connection.Write(data, offset + i, trans);
                }
            }
            catch
            {
                MessageBox.Show(Common_Method.Properties.Resources.MSG_WRITE_DATA_FAIL, Common_Method.Properties.Resources.MSG_ERROR, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            return true;
        }

        public bool GoToAddress(UInt32 addr)
        {
            try
            {
                // Only the command is sent and no reply is read, so true means the write went
                // through, not that the code at addr ran.
                string goAddr = "G" + addr.ToString("X8") + "#";
                byte[] address_b = new byte[goAddr.Length];
                encode.GetBytes(goAddr, 0, goAddr.Length, address_b, 0); //Char to Byte
                connection.Write(address_b);
            }
            catch
            {
                MessageBox.Show(Common_Method.Properties.Resources.MSG_GO_TO_ADDRESS_FAIL, Common_Method.Properties.Resources.MSG_ERROR, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            return true;
        }

        public bool Read_Byte(ref byte data, UInt32 addr)
        {
            try
            {
                if (false == WriteAddress(addr))
                    return false;

                int recv;
                byte[] read = new byte[1];
                // A single Read with no retry: a short or empty read counts as failure, unlike the
                // looped reads below.
                recv = connection.Read(read, 0, 1);
                if (1 != recv)
                {
                    MessageBox.Show(Common_Method.Properties.Resources.MSG_READ_BYTE_ERROR, Common_Method.Properties.Resources.MSG_ERROR, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
                data = read[0];
            }
            catch
            {
                MessageBox.Show(Common_Method.Properties.Resources.MSG_READ_BYTE_ERROR, Common_Method.Properties.Resources.MSG_ERROR, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            return true;
        }

        public bool Read_Short(ref short data, UInt32 addr)
        {
            try
            {
                if (false == WriteAddress(addr))
                    return false;

                int len = 0, recv;
                byte[] read = new byte[2];
                // Reads until both bytes have arrived; a read returning zero bytes stops the loop
                // early and is reported as failure.
                while (2 != len)
                {
                    recv = connection.Read(read, len, 2 - len);
                    if (0 == recv)
                        break;
                    len += recv;
                }
                if (2 != len)
                {
                    MessageBox.Show(Common_Method.Properties.Resources.MSG_READ_SHORT_ERROR, Common_Method.Properties.Resources.MSG_ERROR, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
                // The first byte received is the high byte: 12 34 gives 0x1234.
                data = (short)((read[0] << 8) + read[1]);
            }
            catch
            {
                MessageBox.Show(Common_Method.Properties.Resources.MSG_READ_SHORT_ERROR, Common_Method.Properties.Resources.MSG_ERROR, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            return true;
        }

        public bool Read_Int(ref int data, UInt32 addr)
        {
            try
            {
                // Sends w<addr>,4#, for example w20000004,4#. The command buffer, which is longer
                // than four bytes, is then reused to receive the reply.
                string nBytes = "w" + addr.ToString("X8") + ",4#";
                byte[] read = new byte[nBytes.Length];
                encode.GetBytes(nBytes, 0, nBytes.Length, read, 0); //Char to Byte
                connection.Write(read);

                int len = 0, recv;

                while (4 != len)
                {
                    recv = connection.Read(read, len, 4 - len);
                    if (0 == recv)
                        break;
                    len += recv;
                }
                if (4 != len)
                {
                    MessageBox.Show(Common_Method.Properties.Resources.MSG_READ_INT_ERROR, Common_Method.Properties.Resources.MSG_ERROR, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
                // Assembled with the first byte as the lowest: bytes 78 56 34 12 give 0x12345678.
                // On any failure, data keeps its previous value.
                data = (read[3] << 24) + (read[2] << 16) + (read[1] << 8) + (read[0]);
            }
            catch
            {
                MessageBox.Show(Common_Method.Properties.Resources.MSG_READ_INT_ERROR, Common_Method.Properties.Resources.MSG_ERROR, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            return true;
        }

        public bool Read_Data(UInt32 addr, byte[] data, int size)
        {
            try
            {
                if (false == WriteAddress(addr))
                    return false;

                int len = 0, recv;
                while (size != len)
                {
                    // Fills data from index 0 regardless of any offset, so data must hold at least
                    // size bytes.
                    recv = connection.Read(data, len, size - len);
                    if (0 == recv)
                        break;
                    len += recv;
                }
                if (size != len)
                {
                    MessageBox.Show(Common_Method.Properties.Resources.MSG_READ_DATA_ERROR, Common_Method.Properties.Resources.MSG_ERROR, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
            }
            catch
            {
                MessageBox.Show(Common_Method.Properties.Resources.MSG_READ_DATA_ERROR, Common_Method.Properties.Resources.MSG_ERROR, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            return true;
        }
    }
}
