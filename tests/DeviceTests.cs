using System;
using System.IO;
using BelsaVia;
using Xunit;

// TELTAREX_Control keeps its whole session in statics.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelsaVia.Tests
{
    public class DeviceTests
    {
        [Fact]
        public void IsTeltarexDevice_MatchesTheBoardsPnpId()
        {
            string board = @"USB\VID_03EB&PID_6124&MI_01\7&19B45E32&0&0001";
            string other = @"USB\VID_0403&PID_6001\A50285BI";
            // The same ID goes in both arguments: the first ID is expected to match and the second
            // not.
            Assert.True(TELTAREX_Control.IsTeltarexDevice(board, board));
            Assert.False(TELTAREX_Control.IsTeltarexDevice(other, other));
        }

        [Fact]
        public void IsTeltarexDevice_LooksUpAComNamesPnpId()
        {
            string ports = Path.GetTempFileName();
            File.WriteAllLines(ports, new[]
            {
                "COM3\tUSB\\VID_03EB&PID_6124&MI_01\\7&19B45E32&0&0001\tAT91 USB to Serial Converter",
                "COM4\tFTDIBUS\\VID_0403+PID_6001+A50285BIA\\0000\tUSB Serial Port",
            });
            Environment.SetEnvironmentVariable("SERIAL_PORTS", ports);
            try
            {
                Assert.True(TELTAREX_Control.IsTeltarexDevice("COM3", null));
                Assert.False(TELTAREX_Control.IsTeltarexDevice("COM4", null));
                // COM9 has no line in the file, which also gives false.
                Assert.False(TELTAREX_Control.IsTeltarexDevice("COM9", null));
            }
            finally
            {
                // Clearing the variable in finally hides these ports from later tests even when an
                // assertion fails.
                Environment.SetEnvironmentVariable("SERIAL_PORTS", null);
            }
        }
    }
}
