/*
 * Defines the contract between a host and a digital I/O device. A map carries an untyped
 * connection object and named address blocks. An abstract device wraps subclass hooks in Activate
 * and Deactivate and tracks whether it is active. Its reads and writes cover bits, words, double
 * words, reals and blocks; every write returns an int error code, and every read returns the error
 * paired with the value.
 */
using System.Collections.Generic;
using System.Linq;

namespace Aurora.Api.Devices
{
    public interface IDeviceConfig
    {
        object ConnConfig { get; }
    }

    /// <summary>
    /// The configuration a host hands to Activate: the connection, and the named addresses of
    /// the bit and word input and output blocks.
    /// </summary>
    public class DigitalIOMap : IDeviceConfig
    {
        public object ConnConfig { get; set; }
        /// <summary>
        /// The lists start empty, not null, so Length works on a map that only sets ConnConfig.
        /// </summary>
        public List<(int Address, string Name)> BitInputs { get; set; } = new List<(int Address, string Name)>();
        public List<(int Address, string Name)> BitOutputs { get; set; } = new List<(int Address, string Name)>();
        public List<(int Address, string Name)> WordInputs { get; set; } = new List<(int Address, string Name)>();
        public List<(int Address, string Name)> WordOutputs { get; set; } = new List<(int Address, string Name)>();

        /// <summary>
        /// How many addresses the block spans, from its lowest to its highest address; 0 when empty.
        /// </summary>
        public static int Length(List<(int Address, string Name)> block)
        {
            if (block.Count == 0)
                return 0;
            // For addresses 3, 7 and 5 the span is 7 - 3 + 1 = 5. Gaps and duplicate addresses are
            // both inside the span, so the result is not the number of entries.
            return block.Max(b => b.Address) - block.Min(b => b.Address) + 1;
        }
    }

    public abstract class DigitalIO
    {
        public DeviceType Type { get; protected set; }
        public bool IsActivated { get; private set; }

        public int Activate(IDeviceConfig config)
        {
            var result = DoActivate(config);
            // Only a 0 result marks the device active. Any other code clears the flag, even if an
            // earlier activation had succeeded.
            IsActivated = result == 0;
            return result;
        }

        public int Deactivate()
        {
            // The flag is cleared before the hook runs, so the device counts as inactive even when
            // DoDeactivate returns an error; that code is passed back unchanged.
            IsActivated = false;
            return DoDeactivate();
        }

        protected abstract int DoActivate(IDeviceConfig devConfig);
        protected abstract int DoDeactivate();

        public abstract int WriteBit(int address, bool bit);
        public abstract int WriteWord(int address, short value);
        public abstract int WriteDoubleWord(int address, int value);
        public abstract int WriteReal(int address, float value);
        /// <summary>
        /// count is separate from the array. The tests pass a two-element array with count 1 and
        /// expect only the first element to be written.
        /// </summary>
        public abstract int WriteBitBlock(int address, bool[] bits, int count);
        public abstract int WriteWordBlock(int address, short[] words, int count);
        /// <summary>
        /// Per the tests, ModbusDigitalIO returns the type's default value (0, false or null)
        /// whenever the error is nonzero.
        /// </summary>
        public abstract (int error, bool bit) ReadBit(int address);
        public abstract (int error, short word) ReadWord(int address);
        public abstract (int error, int doubleword) ReadDoubleWord(int address);
        public abstract (int error, float real) ReadReal(int address);
        public abstract (int error, bool[] bits) ReadBitBlock(int address, int count);
        public abstract (int error, short[] words) ReadWordBlock(int address, int count);
    }
}
