/*
 * A test fixture that starts a Python Modbus server on TCP, a socat pseudo-terminal pair, and a
 * second server in RTU mode on the pair's device end, so ModbusDigitalIO can reach it through the
 * COM end. The constructor blocks until each connection answers a read of word 0. Dispose kills
 * every started process tree and removes both links. Tcp and Serial build the maps that the tests
 * activate with.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using Aurora.Api.DataType;
using Aurora.Api.Devices;

namespace Aurora.Devices.Tests
{
    /// <summary>
    /// Runs stubs/modbus_device.py as a Modbus TCP server on a free port of 127.0.0.1, and as a
    /// Modbus RTU server behind a socat pty pair whose COM end is in the working directory.
    /// </summary>
    public sealed class ModbusDevice : IDisposable
    {
        public const int Slave = 1;
        public const int PortNum = 7;
        public readonly int Port = NoDeviceTests.FreePort();
        private readonly List<Process> mProcesses = new List<Process>();

        public ModbusDevice()
        {
            // AppContext.BaseDirectory ends with a separator, and TrimEnd removes it, so each step
            // of the walk climbs to the parent folder instead of returning the same one.
            var script = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(script, "stubs", "modbus_device.py")))
                script = Path.GetDirectoryName(script.TrimEnd('/'));
            script = Path.Combine(script, "stubs", "modbus_device.py");

            Start("/usr/bin/python3", $"{script} tcp 127.0.0.1:{Port} {Slave}");
            // Links left by an earlier run are deleted first, so the wait below cannot mistake an
            // old link for the new one.
            File.Delete($"COM{PortNum}");
            File.Delete($"device{PortNum}");
            Start("socat", $"pty,raw,echo=0,link=COM{PortNum} pty,raw,echo=0,link=device{PortNum}");
            // Waits up to 50 × 100 ms = 5 s for socat's link, then continues even if the link
            // never appeared.
            for (int i = 0; i < 50 && !File.Exists($"device{PortNum}"); i++)
                Thread.Sleep(100);
            Start("/usr/bin/python3", $"{script} rtu device{PortNum} {Slave}");

            WaitUntilServing(Tcp());
            WaitUntilServing(Serial());
        }

        public static DigitalIOMap Map(object conn) => new DigitalIOMap { ConnConfig = conn };

        public DigitalIOMap Tcp() => Map(new ModbusTcpIpConnConfig { Address = $"127.0.0.1:{Port}", Slave = Slave });

        public static DigitalIOMap Serial() => Map(new ModbusSerialConnConfig
        {
            PortNum = PortNum, BaudRate = 9600, Parity = Parity.None, StopBits = StopBits.One, DataBits = 8, Slave = Slave,
        });

        private static void WaitUntilServing(DigitalIOMap config)
        {
            var device = new ModbusDigitalIO();
            // Up to 100 tries 100 ms apart, about 10 s. A try counts only if both activation and a
            // word read return 0; after the last try the constructor continues without error.
            for (int i = 0; i < 100; i++)
            {
                if (device.Activate(config) == 0 && device.ReadWord(0).error == 0)
                    break;
                Thread.Sleep(100);
            }
            // Releases the connection before the tests open their own.
            device.Deactivate();
        }

        private void Start(string file, string arguments)
        {
            mProcesses.Add(Process.Start(file, arguments));
        }

        public void Dispose()
        {
            foreach (var process in mProcesses)
                process.Kill(true);
            File.Delete($"COM{PortNum}");
            File.Delete($"device{PortNum}");
        }
    }
}
