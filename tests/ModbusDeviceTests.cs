/*
 * Integration tests that share one ModbusDevice fixture across the class. Each test gets a fresh
 * ModbusDigitalIO, activated over TCP in the constructor and deactivated in Dispose. Each test
 * writes values and reads them back, covering word order for double words and reals, partial block
 * writes, a serial round trip, and the codes returned after deactivation and for a refused
 * address. The server keeps its values between tests, and each test uses its own addresses.
 */
using System;
using Xunit;

namespace Aurora.Devices.Tests
{
    public class ModbusDeviceTests : IClassFixture<ModbusDevice>, IDisposable
    {
        private readonly ModbusDigitalIO mIO = new ModbusDigitalIO();

        public ModbusDeviceTests(ModbusDevice device)
        {
            Assert.Equal(0, mIO.Activate(device.Tcp()));
        }

        public void Dispose() => mIO.Deactivate();

        private static void AssertRead<T>(T[] expected, (int error, T[] values) read)
        {
            Assert.Equal(0, read.error);
            // Assert.Equal compares arrays element by element, so a null array fails against any
            // expected array.
            Assert.Equal(expected, read.values);
        }

        [Fact]
        public void BitIsWrittenAndReadBack()
        {
            Assert.Equal(0, mIO.WriteBit(4, true));
            // Coils are packed eight to a byte. Setting bit 3 between the two writes to bit 4
            // checks that clearing 4 leaves its neighbour set.
            Assert.Equal(0, mIO.WriteBit(3, true));
            Assert.Equal(0, mIO.WriteBit(4, false));

            Assert.Equal((0, true), mIO.ReadBit(3));
            Assert.Equal((0, false), mIO.ReadBit(4));
        }

        [Fact]
        public void WordIsWrittenAndReadBack()
        {
            Assert.Equal(0, mIO.WriteWord(10, -3));
            Assert.Equal((0, (short)-3), mIO.ReadWord(10));
        }

        [Fact]
        public void RealIsWrittenLowWordFirstAndReadBack()
        {
            Assert.Equal(0, mIO.WriteReal(30, 1.0f));
            // 1.0f is 0x3F800000: the low half 0x0000 goes to word 30 and the high half 0x3F80 to
            // word 31.
            AssertRead(new short[] { 0x0000, 0x3F80 }, mIO.ReadWordBlock(30, 2));
            Assert.Equal((0, 1.0f), mIO.ReadReal(30));
        }

        [Fact]
        public void DoubleWordIsWrittenAndReadBack()
        {
            Assert.Equal(0, mIO.WriteDoubleWord(20, -123456));
            Assert.Equal((0, -123456), mIO.ReadDoubleWord(20));

            // 16777217 is 0x01000001, so word 20 gets 0x0001 and word 21 gets 0x0100. The earlier
            // negative value checks that the sign survives the split.
            Assert.Equal(0, mIO.WriteDoubleWord(20, 16777217));
            AssertRead(new short[] { 0x0001, 0x0100 }, mIO.ReadWordBlock(20, 2));
            Assert.Equal((0, 16777217), mIO.ReadDoubleWord(20));
        }

        [Fact]
        public void BlocksAreWrittenAndReadBack()
        {
            // Nine bits, so the block runs into a second packed byte.
            var bits = new[] { true, false, true, true, false, false, true, true, true };
            short[] words = { 1, -2, 3 };

            Assert.Equal(0, mIO.WriteBitBlock(40, bits, bits.Length));
            Assert.Equal(0, mIO.WriteWordBlock(50, words, words.Length));

            AssertRead(bits, mIO.ReadBitBlock(40, bits.Length));
            AssertRead(words, mIO.ReadWordBlock(50, words.Length));

            // With count 1 only the first element is written: bit 40 becomes false while 41 keeps
            // its false, and word 50 becomes 7 while 51 keeps -2.
            Assert.Equal(0, mIO.WriteBitBlock(40, new[] { false, true }, 1));
            Assert.Equal(0, mIO.WriteWordBlock(50, new short[] { 7, 8 }, 1));
            AssertRead(new[] { false, false }, mIO.ReadBitBlock(40, 2));
            AssertRead(new short[] { 7, -2 }, mIO.ReadWordBlock(50, 2));
        }

        [Fact]
        public void SerialDeviceIsWrittenAndReadBack()
        {
            // A separate instance, since mIO is already connected over TCP. The finally block
            // closes the serial connection even when an assertion fails.
            var io = new ModbusDigitalIO();
            Assert.Equal(0, io.Activate(ModbusDevice.Serial()));
            try
            {
                var bits = new[] { false, true, true, false, true, false, false, false, true, true };
                Assert.Equal(0, io.WriteWord(60, 1234));
                // Coils and holding registers are separate tables, so bit 60 and word 60 do not
                // overlap. Ten bits span two packed bytes.
                Assert.Equal(0, io.WriteBitBlock(60, bits, bits.Length));

                Assert.Equal((0, (short)1234), io.ReadWord(60));
                AssertRead(bits, io.ReadBitBlock(60, bits.Length));
            }
            finally
            {
                io.Deactivate();
            }
        }

        [Fact]
        public void ReadAfterDeactivateReturnsNotActivated()
        {
            Assert.Equal(0, mIO.Deactivate());
            // Deactivate clears the activation done in the constructor, so the read returns
            // -2007000 with a zero value. Dispose then deactivates a second time.
            Assert.Equal((-2007000, (short)0), mIO.ReadWord(0));
        }

        [Fact]
        public void RefusedReadReturnsCommunicationFailure()
        {
            // A two-word read at 65535 runs past the last 16-bit address. The tests expect
            // -4000000 with a null array or 0f.
            Assert.Equal((-4000000, (short[])null), mIO.ReadWordBlock(65535, 2));
            Assert.Equal((-4000000, 0f), mIO.ReadReal(65535));
        }
    }
}
