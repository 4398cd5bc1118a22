/*
 * Lists the machine's serial ports with a WMI query of Win32_SerialPort and copies each port's
 * DeviceID, PNPDeviceID and Description into a read-only SerialDeviceInfo. The list is built fresh
 * on every call and is empty when no port is found. The searcher and its result collection are
 * disposed before the list is returned.
 */
using System.Collections.Generic;
using System.Management;

namespace BelsaVia
{
    class GetSerialDeviceInfo
    {
        internal static List<SerialDeviceInfo> GetSerialDevices()
        {
            List<SerialDeviceInfo> devices = new List<SerialDeviceInfo>();

            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * From Win32_SerialPort"))
            using (ManagementObjectCollection collection = searcher.Get())
            {
                foreach (ManagementBaseObject serialPort in collection)
                {
                    // The casts accept null, so a port without a PNP ID gives a record whose
                    // PnpDeviceID is null.
                    devices.Add(new SerialDeviceInfo((string)serialPort.GetPropertyValue("DeviceID"), (string)serialPort.GetPropertyValue("PNPDeviceID"), (string)serialPort.GetPropertyValue("Description")));
                }
            }
            return devices;
        }
    }

    class SerialDeviceInfo
    {
        public string DeviceID { get; private set; }

        public string PnpDeviceID { get; private set; }

        public string Description { get; private set; }

        public SerialDeviceInfo(string deviceID, string pnpDeviceID, string description)
        {
            DeviceID = deviceID;
            PnpDeviceID = pnpDeviceID;
            Description = description;
        }
    }
}
