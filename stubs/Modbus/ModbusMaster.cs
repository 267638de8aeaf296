// Stand-in for NModbus4's Modbus.Device, which no registry here serves: a small Modbus master
// written from the calls that src/ModbusDigitalIO.cs makes. It speaks function codes 01, 03, 05,
// 06, 15 and 16 as Modbus RTU on a serial port or as Modbus TCP on a TCP client.
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;

namespace Modbus.Device
{
    public abstract class ModbusMaster : IDisposable
    {
        /// <summary>Sends a request PDU to the slave and returns the reply PDU.</summary>
        protected abstract byte[] Send(byte slave, byte[] pdu);

        public abstract void Dispose();

        public bool[] ReadCoils(byte slave, ushort start, ushort count)
        {
            var reply = Request(slave, 1, start, count, (count + 7) / 8);
            return Enumerable.Range(0, count).Select(i => (reply[2 + i / 8] >> (i % 8) & 1) == 1).ToArray();
        }

        public ushort[] ReadHoldingRegisters(byte slave, ushort start, ushort count)
        {
            var reply = Request(slave, 3, start, count, count * 2);
            return Enumerable.Range(0, count).Select(i => (ushort)(reply[2 + 2 * i] << 8 | reply[3 + 2 * i])).ToArray();
        }

        public void WriteSingleCoil(byte slave, ushort address, bool value)
        {
            Request(slave, 5, address, (ushort)(value ? 0xFF00 : 0));
        }

        public void WriteSingleRegister(byte slave, ushort address, ushort value)
        {
            Request(slave, 6, address, value);
        }

        public void WriteMultipleCoils(byte slave, ushort start, bool[] data)
        {
            var bytes = new byte[(data.Length + 7) / 8];
            for (int i = 0; i < data.Length; i++)
                if (data[i])
                    bytes[i / 8] |= (byte)(1 << (i % 8));
            Request(slave, 15, start, (ushort)data.Length, -1, bytes);
        }

        public void WriteMultipleRegisters(byte slave, ushort start, ushort[] data)
        {
            var bytes = data.SelectMany(v => new[] { (byte)(v >> 8), (byte)v }).ToArray();
            Request(slave, 16, start, (ushort)data.Length, -1, bytes);
        }

        /// <summary>
        /// Sends function code, two 16-bit fields and, for a multiple write, the byte count and
        /// data. Throws on an exception reply, on another function code, and on a read reply whose
        /// byte count is not readBytes.
        /// </summary>
        private byte[] Request(byte slave, byte function, ushort first, ushort second, int readBytes = -1, byte[] data = null)
        {
            byte[] pdu = { function, (byte)(first >> 8), (byte)first, (byte)(second >> 8), (byte)second };
            if (data != null)
                pdu = pdu.Append((byte)data.Length).Concat(data).ToArray();
            var reply = Send(slave, pdu);
            if (reply.Length == 2 && reply[0] == (function | 0x80))
                throw new IOException($"Modbus exception {reply[1]} for function {function}");
            if (reply[0] != function)
                throw new IOException($"Reply to function {function} has function {reply[0]}");
            if (readBytes >= 0 && (reply[1] != readBytes || reply.Length != readBytes + 2))
                throw new IOException($"Reply to function {function} has {reply.Length - 2} data bytes, not {readBytes}");
            return reply;
        }

        protected static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            stream.ReadExactly(buffer, 0, count);
            return buffer;
        }
    }

    public class ModbusSerialMaster : ModbusMaster
    {
        private readonly SerialPort mPort;

        private ModbusSerialMaster(SerialPort port)
        {
            mPort = port;
        }

        public static ModbusSerialMaster CreateRtu(SerialPort port) => new ModbusSerialMaster(port);

        /// <summary>CRC-16 with polynomial 0xA001 (reflected 0x8005), starting at 0xFFFF.</summary>
        internal static ushort Crc(byte[] frame, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= frame[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (ushort)((crc & 1) != 0 ? crc >> 1 ^ 0xA001 : crc >> 1);
            }
            return crc;
        }

        protected override byte[] Send(byte slave, byte[] pdu)
        {
            var frame = new[] { slave }.Concat(pdu).Concat(new byte[2]).ToArray();
            var crc = Crc(frame, frame.Length - 2);
            frame[^2] = (byte)crc;
            frame[^1] = (byte)(crc >> 8);
            mPort.DiscardInBuffer();
            mPort.Write(frame, 0, frame.Length);

            // Unit id, function code, then the byte count of a read, the exception code, or the
            // high byte of the written address; the rest of the length follows from those.
            var head = ReadExactly(mPort.BaseStream, 3);
            int rest = (head[1] & 0x80) != 0 ? 2 : head[1] == 1 || head[1] == 3 ? head[2] + 2 : 5;
            var reply = head.Concat(ReadExactly(mPort.BaseStream, rest)).ToArray();
            crc = Crc(reply, reply.Length - 2);
            if (reply[^2] != (byte)crc || reply[^1] != (byte)(crc >> 8))
                throw new IOException("Modbus RTU reply has a bad CRC");
            if (reply[0] != slave)
                throw new IOException($"Modbus RTU reply from unit {reply[0]}, not {slave}");
            return reply[1..^2];
        }

        public override void Dispose() => mPort.Close();
    }

    public class ModbusIpMaster : ModbusMaster
    {
        private readonly TcpClient mClient;
        private ushort mTransaction;

        private ModbusIpMaster(TcpClient client)
        {
            mClient = client;
            if (mClient.ReceiveTimeout == 0)
                mClient.ReceiveTimeout = 1000;
        }

        public static ModbusIpMaster CreateIp(TcpClient client) => new ModbusIpMaster(client);

        protected override byte[] Send(byte slave, byte[] pdu)
        {
            var stream = mClient.GetStream();
            var id = ++mTransaction;
            var length = pdu.Length + 1;
            var header = new byte[] { (byte)(id >> 8), (byte)id, 0, 0, (byte)(length >> 8), (byte)length, slave };
            stream.Write(header.Concat(pdu).ToArray());

            // MBAP header: transaction id, protocol 0, length of unit id and PDU, unit id.
            var head = ReadExactly(stream, 7);
            if ((head[0] << 8 | head[1]) != id || head[2] != 0 || head[3] != 0)
                throw new IOException("Modbus TCP reply does not match the request");
            return ReadExactly(stream, (head[4] << 8 | head[5]) - 1);
        }

        public override void Dispose() => mClient.Close();
    }
}
