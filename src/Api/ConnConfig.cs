/*
 * Holds connection settings as plain property bags: serial port parameters, a Modbus serial form
 * that adds a slave id, and a separate Modbus TCP form holding a "host:port" string and a slave
 * id.
 */
using System.IO.Ports;

namespace Aurora.Api.DataType
{
    public class SerialConnConfig
    {
        public int PortNum { get; set; }
        public int BaudRate { get; set; }
        public Parity Parity { get; set; }
        public StopBits StopBits { get; set; }
        public int DataBits { get; set; }
    }

    public class ModbusSerialConnConfig : SerialConnConfig
    {
        public int Slave { get; set; }
    }

    public class ModbusTcpIpConnConfig
    {
        /// <summary>"host:port"</summary>
        public string Address { get; set; }
        public int Slave { get; set; }
    }
}
