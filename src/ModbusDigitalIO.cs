/*
 * Exposes a Modbus slave as a DigitalIO device, reached over RTU serial or over TCP. Activation
 * picks the transport from the runtime type of the config's ConnConfig, opens the port or socket,
 * wraps it in a Modbus master and stores that master and the slave id in shared fields. Each
 * public read or write first checks IsActivated and then hands off to an internal helper that
 * calls the shared master. Bits map to coils, words to holding registers, and 32-bit values span
 * two registers, low word first. Results come back as int error codes, with transport exceptions
 * caught and logged.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using Aurora.Api;
using Aurora.Api.Attributes;
using Aurora.Api.DataType;
using Aurora.Api.Devices;
using Modbus.Device;
using Newtonsoft.Json;

namespace Aurora.Devices
{
    public class ModbusDigitalIO : DigitalIO
    {
        #region Properties
        /// <summary>
        /// Only one transport is used per activation, but both sets of fields are kept so that
        /// reactivation and DoDeactivate can close whatever was opened before.
        /// </summary>
        private SerialPort mSerialPort;
        private TcpClient mTcpClient;
        private ModbusSerialMaster mModbusSerial;
        private ModbusIpMaster mModbusTcpIp;
        /// <summary>
        /// Points at mModbusSerial or mModbusTcpIp, whichever Active chose last, and every read and
        /// write goes through it, so it is only meaningful after a successful activation.
        /// </summary>
        private ModbusMaster mModbusMaster;
        private ModbusSerialConnConfig mSerialConfig;
        private ModbusTcpIpConnConfig mTcpIpConfig;
        /// <summary>
        /// Modbus unit id; each request sends BitConverter.GetBytes(mSlave)[0], which on a
        /// little-endian machine is the low byte, so 257 is sent as 1.
        /// </summary>
        private int mSlave;

        private static readonly Logger LOG = new Logger("Modbus");
        #endregion

        #region Functions
        public ModbusDigitalIO() : base()
        {
            Type = DeviceType.ModbusIO;
        }

        /// <summary>
        /// Returns an unconnected instance whose Type is already set; it stays inactive until
        /// activated.
        /// </summary>
        public static ModbusDigitalIO? CreateMock()
        {
            return new ModbusDigitalIO();
        }

        /// <summary>
        /// Builds an anonymous object holding the config plus, for each of the four I/O maps, a
        /// start taken from the first entry's Item1 and a length from DigitalIOMap.Length, then
        /// serializes it with Newtonsoft.Json.
        /// </summary>
        private static string? ToJson(IDeviceConfig config)
        {
            var map = config as DigitalIOMap;
            var obj = new
            {
                config,
                BI = new
                {
                    Start = map.BitInputs.FirstOrDefault().Item1,
                    Length = DigitalIOMap.Length(map.BitInputs),
                },
                BO = new
                {
                    Start = map.BitOutputs.FirstOrDefault().Item1,
                    Length = DigitalIOMap.Length(map.BitOutputs)
                },
                WI = new
                {
                    Start = map.WordInputs.FirstOrDefault().Item1,
                    Length = DigitalIOMap.Length(map.WordInputs)
                },
                WO = new
                {
                    Start = map.WordOutputs.FirstOrDefault().Item1,
                    Length = DigitalIOMap.Length(map.WordOutputs)
                },
            };
            return JsonConvert.SerializeObject(obj);
        }

        protected override int DoActivate(IDeviceConfig devConfig)
        {
            ToJson(devConfig);
            return Active(devConfig);
        }

        /// <summary>
        /// Builds the port without opening it; PortNum 3 gives the name "COM3", and reads and
        /// writes time out after 200 ms.
        /// </summary>
        private SerialPort CreateSerialPort(SerialConnConfig config)
        {
            var serialPort = new SerialPort
            {
                PortName = $"COM{config.PortNum}",
                BaudRate = config.BaudRate,
                Parity = config.Parity,
                StopBits = config.StopBits,
                DataBits = config.DataBits,
                ReadTimeout = 200,      // 80timeout 쓰니 CPP와 time out이 틀려 오작동 발생.
                WriteTimeout = 200
            };
            return serialPort;
        }

        /// <summary>
        /// Turns an exception from Open into the code -4000000 after logging it, and returns 0 on
        /// success.
        /// </summary>
        private int ConnectSerial(SerialPort serialPort)
        {
            try
            {
                serialPort.Open();
            }
            catch (Exception e)
            {
                LOG.E(e.ToString());
                return -4000000;
            }
            return 0;
        }

        /// <summary>
        /// Address is expected as "host:port", so "host:502" connects to port 502. A missing or
        /// non-numeric port throws inside the try and yields null, as does a failed connection.
        /// </summary>
        private TcpClient? ConnectTcpIp(ModbusTcpIpConnConfig config)
        {
            try
            {
                string[] substrings = config.Address.Split(':');
                var tcpClient = new TcpClient(substrings[0], Convert.ToInt32(substrings[1]));
                return tcpClient;
            }
            catch (Exception e)
            {
                LOG.E(e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Dispatches on the runtime type of ConnConfig. Any other type only logs a warning and
        /// returns -3000000, leaving the fields from an earlier activation untouched.
        /// </summary>
        internal int Active(IDeviceConfig config)
        {
            int success = -3000000;

            switch (config.ConnConfig)
            {
                case ModbusTcpIpConnConfig tcpipConfig:
                    {
                        mTcpIpConfig = tcpipConfig;
                        mSlave = tcpipConfig.Slave;
                        success = ActiveTcpIp(tcpipConfig);
                        // Both assignments happen after activation. If activation failed, the master may
                        // be null or left over from an earlier connection, so the error code
                        // returned here must be checked.
                        mModbusMaster = mModbusTcpIp;
                        break;
                    }

                case ModbusSerialConnConfig serialConfig:
                    {
                        mSerialConfig = serialConfig;
                        mSlave = serialConfig.Slave;
                        success = ActiveSerial(serialConfig);
                        mModbusMaster = mModbusSerial;
                        break;
                    }

                default:
                    LOG.W($"Warning : wrong config {config}");
                    break;
            }

            return success;
        }

        /// <summary>
        /// The old port is closed before a new one is created, so reactivation does not leave the
        /// previous handle open. A failed Open returns its code before any master is created.
        /// </summary>
        internal int ActiveSerial(ModbusSerialConnConfig config)
        {
            mSlave = config.Slave;
            mSerialPort?.Close();
            mSerialPort = CreateSerialPort(config);
            var success = ConnectSerial(mSerialPort);
            if (success != 0)
                return success;

            // The RTU master takes the already opened port, which is why the order of these steps
            // matters.
            mModbusSerial = ModbusSerialMaster.CreateRtu(mSerialPort);
            if (mModbusSerial == null)
            {
                LOG.E("ERROR: fail to init modbus ");
                return Hermes.E.C(-4000000, -17000, 0);
            }
            return 0;
        }

        /// <summary>
        /// Closes any previous client first; a null from ConnectTcpIp means the connection failed
        /// and maps to -4000000.
        /// </summary>
        internal int ActiveTcpIp(ModbusTcpIpConnConfig config)
        {
            mSlave = config.Slave;
            mTcpClient?.Close();
            mTcpClient = ConnectTcpIp(config);
            if (mTcpClient == null)
                return -4000000;

            mModbusTcpIp = ModbusIpMaster.CreateIp(mTcpClient);
            if (mModbusTcpIp == null)
            {
                LOG.E("ERROR: fail to init modbus ");
                return Hermes.E.C(-4000000, -17000, 0);
            }
            return 0;
        }

        /// <summary>
        /// Closes and disposes both transports whatever was used, with null-conditionals skipping
        /// fields that were never set, and always reports 0.
        /// </summary>
        protected override int DoDeactivate()
        {
            mSerialPort?.Close();
            mModbusSerial?.Dispose();
            mTcpClient?.Close();
            mModbusTcpIp?.Dispose();
            return 0;
        }

        /// <summary>
        /// Like every public read and write here, it returns the not-activated code before touching
        /// mModbusMaster, and it casts the int address to ushort.
        /// </summary>
        [DoNotLog]
        public override int WriteBit(int address, bool bit)
        {
            if (!IsActivated)
                return Hermes.E.C(-2000000, -7000, 0);

            return WriteBit_NOLOCK((ushort)address, bit);
        }

        /// <summary>
        /// Writes one coil with Modbus function WriteSingleCoil. Any exception from the master is
        /// logged with the address in hex and becomes -4000000.
        /// </summary>
        internal int WriteBit_NOLOCK(ushort address, bool value)
        {
            try
            {
                mModbusMaster.WriteSingleCoil(BitConverter.GetBytes(mSlave)[0], address, value);
            }
            catch (Exception e)
            {
                LOG.E($"ERROR: fail to write bit - address: 0x{address:X}\n{e.ToString()}");
                return -4000000;
            }
            return 0;
        }

        [DoNotLog]
        public override int WriteWord(int address, short value)
        {
            if (!IsActivated)
                return Hermes.E.C(-2000000, -7000, 0);

            return WriteSingle_NOLOCK((ushort)address, (ushort)value);
        }

        internal int WriteSingle_NOLOCK(ushort address, ushort value)
        {
            try
            {
                mModbusMaster.WriteSingleRegister(BitConverter.GetBytes(mSlave)[0], address, value);
            }
            catch (Exception e)
            {
                LOG.E($"ERROR: fail to write word - address: 0x{address:X}\n{e.ToString()}");
                return -4000000;
            }
            return 0;
        }

        [DoNotLog]
        public override int WriteDoubleWord(int address, int value)
        {
            if (!IsActivated)
                return Hermes.E.C(-2000000, -7000, 0);

            // The int's bits are handed on unchanged as a float, so the device gets the integer's
            // four bytes, low word first.
            return WriteFloat_NOLOCK((ushort)address, BitConverter.Int32BitsToSingle(value));
        }

        /// <summary>
        /// On a little-endian machine the first register holds the low 16 bits of the float, so
        /// 1.0f (bytes 00 00 80 3F) is written as registers {0x0000, 0x3F80}.
        /// </summary>
        internal int WriteFloat_NOLOCK(ushort address, float value)
        {
            byte[] bytes = BitConverter.GetBytes(value);
            ushort[] write_value = { (ushort)(bytes[1] << 8 | bytes[0]), (ushort)(bytes[3] << 8 | bytes[2]) };
            return WriteRegisters_NOLOCK(address, write_value);
        }

        /// <summary>
        /// Sends all values in one WriteMultipleRegisters request starting at address, so two
        /// values fill address and address+1.
        /// </summary>
        internal int WriteRegisters_NOLOCK(ushort address, params ushort[] values)
        {
            try
            {
                mModbusMaster.WriteMultipleRegisters(BitConverter.GetBytes(mSlave)[0], address, values);
            }
            catch (Exception e)
            {
                LOG.E($"ERROR: fail to write registers - address: 0x{address:X}\n{e.ToString()}");
                return -4000000;
            }
            return 0;
        }

        [DoNotLog]
        public override int WriteReal(int address, float value)
        {
            if (!IsActivated)
                return Hermes.E.C(-2000000, -7000, 0);

            return WriteFloat_NOLOCK((ushort)address, value);
        }

        [DoNotLog]
        public override int WriteBitBlock(int address, bool[] bits, int count)
        {
            if (!IsActivated)
                return Hermes.E.C(-2000000, -7000, 0);

            try
            {
                // Only the first count bits are written.
                mModbusMaster.WriteMultipleCoils(BitConverter.GetBytes(mSlave)[0], (ushort)address, bits?.Take(count).ToArray());
            }
            catch (Exception e)
            {
                LOG.E($"ERROR: fail to write registers - address: 0x{address:X}\n{e.ToString()}");
                return -4000000;
            }
            return 0;
        }

        [DoNotLog]
        public override int WriteWordBlock(int address, short[] words, int count)
        {
            if (!IsActivated)
                return Hermes.E.C(-2000000, -7000, 0);

            try
            {
                // Each of the first count shorts is reinterpreted bit for bit as ushort, so -1 is
                // sent as 0xFFFF.
                mModbusMaster.WriteMultipleRegisters(BitConverter.GetBytes(mSlave)[0], (ushort)address, words?.Take(count).Select(b => (ushort)b).ToArray());
            }
            catch (Exception e)
            {
                LOG.E($"ERROR: fail to write registers - address: 0x{address:X}\n{e.ToString()}");
                return -4000000;
            }
            return 0;
        }

        [DoNotLog]
        public override (int error, bool bit) ReadBit(int address)
        {
            if (!IsActivated)
                return (Hermes.E.C(-2000000, -7000, 0), default);

            (int result, bool[] bits) = ReadBit_NOLOCK((ushort)address);
            // On failure bits is null, so the bit reported is false along with the error
            // code.
            return (result, bits != null && bits[0]);
        }

        /// <summary>
        /// Success is judged only by getting a non-null array back; an exception leaves ret_value
        /// null and so yields -4000000 with a null array.
        /// </summary>
        internal (int error, bool[] value) ReadBit_NOLOCK(ushort address, ushort count = 1)
        {
            bool[] ret_value = null;

            try
            {
                ret_value = mModbusMaster.ReadCoils(BitConverter.GetBytes(mSlave)[0], address, count);
            }
            catch (Exception)
            {
                LOG.E($"ERROR: fail to read word - address: 0x{address:X}");
            }

            int result = (ret_value != null) ? 0 : -4000000;
            return (result, ret_value);
        }

        [DoNotLog]
        public override (int error, short word) ReadWord(int address)
        {
            if (!IsActivated)
                return (Hermes.E.C(-2000000, -7000, 0), default);

            (int result, ushort ret_value) = ReadSingle_NOLOCK((ushort)address);
            return (result, (short)ret_value);
        }

        /// <summary>
        /// A failed read reports -4000000 together with 0 rather than a partial value.
        /// </summary>
        internal (int error, ushort value) ReadSingle_NOLOCK(ushort address)
        {
            ushort[] value = Read_NOLOCK(address, 1);
            var result = value != null ? 0 : -4000000;
            return (result, value != null ? value[0] : (ushort)0);
        }

        /// <summary>
        /// Returns null when the master throws, returns null, or returns a different number of
        /// registers than requested, so callers need only test for null.
        /// </summary>
        internal ushort[] Read_NOLOCK(ushort address, ushort count)
        {
            ushort[] ret_value = null;

            try
            {
                ret_value = mModbusMaster.ReadHoldingRegisters(BitConverter.GetBytes(mSlave)[0], address, count);
                if (ret_value == null || ret_value.Length != count)
                {
                    LOG.E($"ERROR: fail to read word - address: 0x{address:X} count: {count}");
                    return null;
                }
            }
            catch (Exception e)
            {
                LOG.E($"ERROR: fail to read word - address: 0x{address:X} count: {count}\n{e.ToString()}");
            }
            return ret_value;
        }

        [DoNotLog]
        public override (int error, int doubleword) ReadDoubleWord(int address)
        {
            if (!IsActivated)
                return (Hermes.E.C(-2000000, -7000, 0), default);

            (int result, float ret_value) = ReadFloat_NOLOCK((ushort)address);
            // Takes the bits of the two registers back as an int, which mirrors WriteDoubleWord.
            return (result, BitConverter.SingleToInt32Bits(ret_value));
        }

        /// <summary>
        /// Reverses WriteFloat_NOLOCK: registers {0x0000, 0x3F80} rebuild bytes 00 00 80 3F, which
        /// BitConverter reads as 1.0f on a little-endian machine.
        /// </summary>
        internal (int error, float value) ReadFloat_NOLOCK(ushort address)
        {
            ushort[] value = Read_NOLOCK(address, 2);
            if (value == null)
                return (-4000000, 0f);

            byte[] bytes = { ((byte)(value[0] & 0xFF)), (byte)(value[0] >> 8 & 0xFF), (byte)(value[1] & 0xFF), (byte)(value[1] >> 8 & 0xFF) };
            return (0, BitConverter.ToSingle(bytes, 0));
        }

        [DoNotLog]
        public override (int error, float real) ReadReal(int address)
        {
            if (!IsActivated)
                return (Hermes.E.C(-2000000, -7000, 0), default);

            return ReadFloat_NOLOCK((ushort)address);
        }

        [DoNotLog]
        public override (int error, bool[] bits) ReadBitBlock(int address, int count)
        {
            if (!IsActivated)
                return (Hermes.E.C(-2000000, -7000, 0), default(bool[]));

            return ReadBit_NOLOCK((ushort)address, (ushort)count);
        }

        [DoNotLog]
        public override (int error, short[] words) ReadWordBlock(int address, int count)
        {
            if (!IsActivated)
                return (Hermes.E.C(-2000000, -7000, 0), default(short[]));

            // get value
            (int result, ushort[] value) = ReadMulti_NOLOCK((ushort)address, (ushort)count);

            // return value
            return (result, value?.Select(b => (short)b).ToArray());
        }

        /// <summary>
        /// Wraps Read_NOLOCK so that a null array becomes the code -4000000 and a full array
        /// becomes 0.
        /// </summary>
        internal (int error, ushort[] value) ReadMulti_NOLOCK(ushort address, ushort count)
        {
            var value = Read_NOLOCK(address, count);
            var result = value != null ? 0 : -4000000;
            return (result, value);
        }

#endregion
    }
}
