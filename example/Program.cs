// Does the host's part for ModbusDigitalIO: activates it over Modbus TCP or Modbus RTU, calls
// one device member for each line on standard input, then deactivates it.
//   tcp HOST:PORT SLAVE           serial PORTNUM BAUD SLAVE
// Input lines: Method address [value], e.g. "WriteBit 3 1", "ReadWordBlock 50 3",
// "WriteWordBlock 50 1,-2,3".
using System;
using System.IO.Ports;
using System.Linq;
using Aurora.Api.DataType;
using Aurora.Api.Devices;
using Aurora.Devices;

// Picks a Modbus TCP or Modbus RTU connection from the arguments, activates a ModbusDigitalIO
// whose map carries only that connection, then makes one device call per input line until end of
// input, and deactivates. Each line splits on spaces into a method name, an address and an
// optional value; the block writes split the value on commas. Each call's error code, and any
// value read, is printed after the trimmed input line. Any first argument other than "tcp" selects
// serial, and a missing or non-numeric argument throws before activation.
object conn = args[0] == "tcp"
    ? new ModbusTcpIpConnConfig { Address = args[1], Slave = int.Parse(args[2]) }
    : new ModbusSerialConnConfig
    {
        PortNum = int.Parse(args[1]), BaudRate = int.Parse(args[2]), Slave = int.Parse(args[3]),
        Parity = Parity.None, StopBits = StopBits.One, DataBits = 8,
    };
var device = new ModbusDigitalIO();
// The activation code is printed but not checked, so the loop runs even when activation failed.
Console.WriteLine($"Activate {device.Activate(new DigitalIOMap { ConnConfig = conn })}");

string line;
while ((line = Console.ReadLine()) != null)
{
    var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // Blank lines and lines holding only a method name are skipped.
    if (parts.Length < 2)
        continue;
    // A non-numeric address throws, which ends the program.
    int address = int.Parse(parts[1]);
    string value = parts.Length > 2 ? parts[2] : "";
    // Without a value, items holds one empty string, so WriteBitBlock writes one false bit with
    // count 1, while any call that parses the value throws.
    string[] items = value.Split(',');
    // Each read pattern "is var (e, x)" always matches a tuple, so the null branch is never taken.
    // A block read that returns a null array reaches Show as null and prints only the error.
    string result = parts[0] switch
    {
        "WriteBit" => Show(device.WriteBit(address, value == "1")),
        "WriteWord" => Show(device.WriteWord(address, short.Parse(value))),
        "WriteDoubleWord" => Show(device.WriteDoubleWord(address, int.Parse(value))),
        "WriteReal" => Show(device.WriteReal(address, float.Parse(value))),
        "WriteBitBlock" => Show(device.WriteBitBlock(address, items.Select(b => b == "1").ToArray(), items.Length)),
        "WriteWordBlock" => Show(device.WriteWordBlock(address, items.Select(short.Parse).ToArray(), items.Length)),
        "ReadBit" => device.ReadBit(address) is var (e, bit) ? Show(e, bit ? 1 : 0) : null,
        "ReadWord" => device.ReadWord(address) is var (e, word) ? Show(e, word) : null,
        "ReadDoubleWord" => device.ReadDoubleWord(address) is var (e, dword) ? Show(e, dword) : null,
        "ReadReal" => device.ReadReal(address) is var (e, real) ? Show(e, real) : null,
        "ReadBitBlock" => device.ReadBitBlock(address, int.Parse(value)) is var (e, bits)
            ? Show(e, bits?.Select(b => b ? 1 : 0)) : null,
        "ReadWordBlock" => device.ReadWordBlock(address, int.Parse(value)) is var (e, words) ? Show(e, words) : null,
        _ => "unknown method",
    };
    Console.WriteLine($"{line.Trim()} -> {result}");
}
Console.WriteLine($"Deactivate {device.Deactivate()}");

// A null value prints only the error. Arrays and other enumerables are joined with commas, so
// Show(0, new short[] { 1, -2, 3 }) gives "0 1,-2,3". Any other value uses its default string
// form.
static string Show(int error, object value = null) => value switch
{
    null => $"{error}",
    System.Collections.IEnumerable list => $"{error} {string.Join(",", list.Cast<object>())}",
    _ => $"{error} {value}",
};
