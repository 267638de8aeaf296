/*
 * Tests that need no Modbus server. They cover calls before activation, a connection config of the
 * wrong type, and TCP or serial targets that cannot be reached, checking each returned code and
 * that IsActivated stays false. FreePort also supplies the fixture's TCP port.
 */
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using Aurora.Api.DataType;
using Aurora.Api.Devices;
using Aurora.Devices;
using Xunit;

namespace Aurora.Devices.Tests
{
    public class NoDeviceTests
    {
        internal static int FreePort()
        {
            // Binding to port 0 lets the system pick an unused port. Reading it back and then
            // stopping the listener leaves a port with no listener, which these tests connect to
            // expecting refusal.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void ReadsAndWritesBeforeActivateReturnNotActivated()
        {
            // The mock from CreateMock must return the same not-activated codes as a real
            // instance, including a null array for block reads.
            foreach (var device in new[] { new ModbusDigitalIO(), ModbusDigitalIO.CreateMock() })
            {
                Assert.Equal((-2007000, (short)0), device.ReadWord(0));
                Assert.Equal((-2007000, (bool[])null), device.ReadBitBlock(0, 2));
                Assert.Equal(-2007000, device.WriteBit(0, true));
            }
        }

        [Fact]
        public void ConnConfigOfAnotherTypeIsWrongConfig()
        {
            var device = new ModbusDigitalIO();
            // This is the base SerialConnConfig, which has no Slave, not ModbusSerialConnConfig;
            // Activate rejects it with -3000000.
            var config = new DigitalIOMap { ConnConfig = new SerialConnConfig { PortNum = 1, BaudRate = 9600, DataBits = 8 } };

            Assert.Equal(-3000000, device.Activate(config));
            Assert.False(device.IsActivated);
        }

        [Fact]
        public void TcpAddressWithoutPortOrListenerIsCommunicationFailure()
        {
            // An address with no port and a port with no listener both fail with -4000000.
            foreach (var address in new[] { "127.0.0.1", $"127.0.0.1:{FreePort()}" })
            {
                var device = new ModbusDigitalIO();
                var config = new DigitalIOMap { ConnConfig = new ModbusTcpIpConnConfig { Address = address, Slave = 1 } };

                Assert.Equal(-4000000, device.Activate(config));
                Assert.False(device.IsActivated);
            }
        }

        [Fact]
        public void MissingSerialPortIsCommunicationFailure()
        {
            // No COM99 exists, so opening the port fails and Activate returns -4000000.
            var device = new ModbusDigitalIO();
            var config = new DigitalIOMap
            {
                ConnConfig = new ModbusSerialConnConfig
                {
                    PortNum = 99, BaudRate = 9600, Parity = Parity.None, StopBits = StopBits.One, DataBits = 8, Slave = 1,
                },
            };

            Assert.Equal(-4000000, device.Activate(config));
            Assert.False(device.IsActivated);
        }
    }
}
