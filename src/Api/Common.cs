/*
 * Shared helpers: a device-type enum, a logger that writes levelled lines to standard error, an
 * error-code builder, and an attribute that marks methods not to be logged.
 */
using System;

namespace Aurora.Api
{
    public enum DeviceType
    {
        ModbusIO,
    }

    public class Logger
    {
        private readonly string mName;

        public Logger(string name)
        {
            mName = name;
        }

        public void E(string message) => Write("ERROR", message);
        public void W(string message) => Write("WARN", message);

        private void Write(string level, string message)
        {
            // Output looks like "WARN [name] message", written to standard error, not standard
            // output.
            Console.Error.WriteLine($"{level} [{mName}] {message}");
        }
    }

    public static class Hermes
    {
        /// <summary>
        /// C adds its three parts rather than packing them, so C(1, 20, 300) gives 321; the parts
        /// only stay apart if their digits do not overlap.
        /// </summary>
        public static class E
        {
            /// <summary>Composes an error code from its three parts.</summary>
            public static int C(int category, int code, int detail) => category + code + detail;
        }
    }
}

namespace Aurora.Api.Attributes
{
    /// <summary>Marks a method whose calls are not to be logged.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class DoNotLogAttribute : Attribute
    {
    }
}
