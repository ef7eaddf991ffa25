using System;

namespace BRADEDEX.Communication
{
    /// <summary>
    /// One frame on the serial line: start delimiter, address, command code, data length, data
    /// and an XOR checksum over all the bytes before it.
    /// </summary>
    public class Command
    {
        public enum StartDelemiters : byte
        {
            A_COMMAND = 0x41,
        };

        public StartDelemiters StartDelemiter { get; set; }

        public byte CommandAddress { get; set; }

        public byte CommandCode { get; set; }

        public byte[] CommandData { get; set; }
    }
}
