// Stands in for Windows' WMI query "Select * From Win32_SerialPort", which Mono's
// System.Management does not run. The machine's serial ports come from the text file that the
// environment variable SERIAL_PORTS names: one port a line, DeviceID, PNPDeviceID and
// Description separated by tabs. No variable: no ports.
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        public ManagementObjectSearcher(string queryString)
        {
        }

        public ManagementObjectCollection Get()
        {
            ManagementObjectCollection ports = new ManagementObjectCollection();
            string file = Environment.GetEnvironmentVariable("SERIAL_PORTS");
            if (file != null)
            {
                foreach (string line in File.ReadAllLines(file))
                {
                    string[] fields = line.Split('\t');
                    if (fields.Length == 3)
                        ports.Objects.Add(new ManagementBaseObject(fields));
                }
            }
            return ports;
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        internal readonly List<ManagementBaseObject> Objects = new List<ManagementBaseObject>();

        public IEnumerator GetEnumerator()
        {
            return Objects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementBaseObject
    {
        readonly string[] fields;

        internal ManagementBaseObject(string[] fields)
        {
            this.fields = fields;
        }

        public object GetPropertyValue(string propertyName)
        {
            switch (propertyName)
            {
                case "DeviceID": return fields[0];
                case "PNPDeviceID": return fields[1];
                case "Description": return fields[2];
                default: throw new ArgumentException(propertyName);
            }
        }
    }
}
