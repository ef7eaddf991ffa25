/*
 * Packs a Command into a byte frame, writes it to a serial port and reads frames back, checking
 * each one with an XOR of all bytes before its last. Open must succeed before SendCommand or
 * ReceiveCommand can reach the line. Port failures come back as false or null, not as exceptions.
 */
using System;
using System.IO.Ports;

namespace BRADEDEX.Communication
{
    /// <summary>
    /// Sends and receives command frames on the serial port "COM" + number, 8 data bits, no
    /// parity, one stop bit.
    /// </summary>
    public class CommanderCOM
    {
        private SerialPort _o_port;

        public CommanderCOM(byte port, int baudrate)
        {
            _o_port = new SerialPort("COM" + port, baudrate, Parity.None, 8, StopBits.One);
            // Each ReadByte waits at most one second, so a silent device makes ReceiveCommand
            // return null instead of blocking.
            _o_port.ReadTimeout = 1000;
        }

        public Boolean Open()
        {
            try
            {
                _o_port.Open();
                return true;
            }
            catch
            {
                return false;
            }
        }

        public void Close()
        {
            _o_port.Close();
        }

        public Boolean SendCommand(Command command)
        {
            // The frame is four header bytes, the data and one checksum byte. With two data bytes
            // the frame is seven bytes long, and the checksum at index 6 covers indices 0 to 5.
            byte[] frame = new byte[command.CommandData.Length + 5];
            frame[0] = (byte)command.StartDelemiter;
            frame[1] = command.CommandAddress;
            frame[2] = command.CommandCode;
            frame[3] = (byte)command.CommandData.Length;
            command.CommandData.CopyTo(frame, 4);
            frame[frame.Length - 1] = Checksum(frame, frame.Length - 1);
            try
            {
                _o_port.Write(frame, 0, frame.Length);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads one frame. Returns null when no answer comes or its checksum is wrong.
        /// </summary>
        public Command ReceiveCommand()
        {
            byte[] frame = new byte[4];
            try
            {
                Read(frame, 0, 4);
                // The length byte in frame[3] sets the size of the rest. A value of 2 grows the
                // buffer to 7, and the next read fetches the two data bytes and the checksum.
                Array.Resize(ref frame, frame[3] + 5);
                Read(frame, 4, frame.Length - 4);
            }
            catch
            {
                return null;
            }
            if (Checksum(frame, frame.Length - 1) != frame[frame.Length - 1])
            {
                return null;
            }
            byte[] data = new byte[frame[3]];
            Array.Copy(frame, 4, data, 0, data.Length);
            return new Command {StartDelemiter = (Command.StartDelemiters)frame[0], CommandAddress = frame[1], CommandCode = frame[2], CommandData = data};
        }

        private void Read(byte[] buffer, int offset, int count)
        {
            for (int i = offset; i < offset + count; i++)
            {
                buffer[i] = (byte)_o_port.ReadByte();
            }
        }

        private static byte Checksum(byte[] frame, int length)
        {
            byte checksum = 0;
            // For the bytes 0x41, 0x01 and 0x0A the result is 0x4A, and a length of zero gives 0.
            for (int i = 0; i < length; i++)
            {
                checksum ^= frame[i];
            }
            return checksum;
        }
    }
}
