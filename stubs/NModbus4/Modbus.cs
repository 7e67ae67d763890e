// Stand-in for the NModbus4 package, which NuGet does not serve. It holds only the members that
// SSXMonitor and multi_gw_control call: a Modbus master over TCP (MBAP frames) and over a serial
// port (RTU frames with CRC-16), reading with functions 3 and 4 and writing with function 16.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Threading;
using Modbus.IO;
using Modbus.Serial;

namespace Modbus
{
    /// <summary>
    /// An exception reply from the slave: function code with bit 7 set and one exception code.
    /// </summary>
    public class SlaveException : Exception
    {
        public byte FunctionCode { get; }
        public byte SlaveExceptionCode { get; }

        public SlaveException(byte functionCode, byte slaveExceptionCode)
            : base(string.Format("Modbus slave exception: function {0}, exception code {1}.", functionCode, slaveExceptionCode))
        {
            FunctionCode = functionCode;
            SlaveExceptionCode = slaveExceptionCode;
        }
    }
}

namespace Modbus.IO
{
    /// <summary>
    /// Sends one request PDU and returns the reply PDU, with the timeouts and retries set here.
    /// </summary>
    public abstract class ModbusTransport : IDisposable
    {
        public const byte SlaveDeviceBusy = 6;

        public int ReadTimeout { get; set; } = 1000;
        public int WriteTimeout { get; set; } = 1000;
        public int Retries { get; set; } = 3;
        public int WaitToRetryMilliseconds { get; set; } = 250;
        /// <summary>
        /// When false a busy slave (exception code 6) is asked again until it answers; when true
        /// each busy reply uses up one of the Retries.
        /// </summary>
        public bool SlaveBusyUsesRetryCount { get; set; }

        /// <summary>
        /// pdu starts with the function code. A timeout or link error is retried Retries times;
        /// an exception reply throws SlaveException.
        /// </summary>
        internal byte[] Request(byte slaveAddress, byte[] pdu)
        {
            int attempt = 0;
            while (true)
            {
                byte[] reply;
                try
                {
                    reply = Exchange(slaveAddress, pdu);
                }
                catch (Exception e) when (e is IOException || e is TimeoutException)
                {
                    if (attempt++ >= Retries)
                        throw;
                    Thread.Sleep(WaitToRetryMilliseconds);
                    continue;
                }

                if ((reply[0] & 0x7F) != pdu[0])
                    throw new IOException(string.Format("Reply to function {0} has function {1}.", pdu[0], reply[0]));
                if ((reply[0] & 0x80) == 0)
                    return reply;

                byte code = reply.Length > 1 ? reply[1] : (byte)0;
                if (code != SlaveDeviceBusy || (SlaveBusyUsesRetryCount && attempt++ >= Retries))
                    throw new SlaveException(pdu[0], code);
                Thread.Sleep(WaitToRetryMilliseconds);
            }
        }

        protected abstract byte[] Exchange(byte slaveAddress, byte[] pdu);

        public abstract void Dispose();

        /// <summary>
        /// Reads exactly count bytes, or throws IOException when the link closes first.
        /// </summary>
        protected static byte[] ReadExactly(Func<byte[], int, int, int> read, int count)
        {
            byte[] data = new byte[count];
            int n = 0;
            while (n < count)
            {
                int got = read(data, n, count - n);
                if (got <= 0)
                    throw new IOException("The link closed before the reply was complete.");
                n += got;
            }
            return data;
        }
    }

    /// <summary>
    /// Modbus TCP: MBAP header (transaction id, protocol 0, length, unit id) before each PDU.
    /// </summary>
    internal class TcpTransport : ModbusTransport
    {
        private TcpClient client;
        private ushort transactionId;

        internal TcpTransport(TcpClient client)
        {
            this.client = client;
        }

        protected override byte[] Exchange(byte slaveAddress, byte[] pdu)
        {
            NetworkStream stream = client.GetStream();
            stream.ReadTimeout = ReadTimeout;
            stream.WriteTimeout = WriteTimeout;

            ushort id = ++transactionId;
            byte[] frame = new byte[7 + pdu.Length];
            frame[0] = (byte)(id >> 8);
            frame[1] = (byte)id;
            frame[4] = (byte)((pdu.Length + 1) >> 8);
            frame[5] = (byte)(pdu.Length + 1);
            frame[6] = slaveAddress;
            pdu.CopyTo(frame, 7);
            stream.Write(frame, 0, frame.Length);

            // A late reply to an earlier request that timed out carries an older transaction id
            // and is skipped.
            while (true)
            {
                byte[] header = ReadExactly(stream.Read, 7);
                int length = header[4] << 8 | header[5];
                if (length < 2)
                    throw new IOException("Bad MBAP length " + length + ".");
                byte[] reply = ReadExactly(stream.Read, length - 1);
                if ((header[0] << 8 | header[1]) == id && header[2] == 0 && header[3] == 0)
                    return reply;
            }
        }

        public override void Dispose()
        {
            client?.Close();
            client = null;
        }
    }

    /// <summary>
    /// Modbus RTU: slave address, PDU, CRC-16 (low byte first) on the serial port.
    /// </summary>
    internal class RtuTransport : ModbusTransport
    {
        private SerialPort port;

        internal RtuTransport(SerialPortAdapter adapter)
        {
            port = adapter.Port;
        }

        protected override byte[] Exchange(byte slaveAddress, byte[] pdu)
        {
            port.ReadTimeout = ReadTimeout;
            port.WriteTimeout = WriteTimeout;
            port.DiscardInBuffer();

            byte[] frame = new byte[pdu.Length + 3];
            frame[0] = slaveAddress;
            pdu.CopyTo(frame, 1);
            ushort crc = Crc16(frame, frame.Length - 2);
            frame[frame.Length - 2] = (byte)crc;
            frame[frame.Length - 1] = (byte)(crc >> 8);
            port.Write(frame, 0, frame.Length);

            // The reply length follows from its function code: an exception has one code byte,
            // a read reply a byte count and the data, a write reply echoes address and quantity.
            List<byte> reply = new List<byte>(ReadExactly(port.Read, 2));
            if ((reply[1] & 0x80) != 0)
                reply.AddRange(ReadExactly(port.Read, 1 + 2));
            else if (reply[1] == 16)
                reply.AddRange(ReadExactly(port.Read, 4 + 2));
            else
            {
                reply.AddRange(ReadExactly(port.Read, 1));
                reply.AddRange(ReadExactly(port.Read, reply[2] + 2));
            }

            ushort got = (ushort)(reply[reply.Count - 2] | reply[reply.Count - 1] << 8);
            if (got != Crc16(reply.ToArray(), reply.Count - 2))
                throw new IOException("Bad CRC in the RTU reply.");
            if (reply[0] != slaveAddress)
                throw new IOException("Reply from slave " + reply[0] + " instead of " + slaveAddress + ".");

            return reply.GetRange(1, reply.Count - 3).ToArray();
        }

        internal static ushort Crc16(byte[] data, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int b = 0; b < 8; b++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }

        public override void Dispose()
        {
            port?.Close();
            port = null;
        }
    }
}

namespace Modbus.Serial
{
    public class SerialPortAdapter
    {
        internal SerialPort Port { get; }

        public SerialPortAdapter(SerialPort serialPort)
        {
            Port = serialPort;
        }
    }
}

namespace Modbus.Device
{
    public abstract class ModbusMaster : IDisposable
    {
        /// <summary>
        /// null once the master is disposed; the callers test it to see a live link.
        /// </summary>
        public ModbusTransport Transport { get; private set; }

        internal ModbusMaster(ModbusTransport transport)
        {
            Transport = transport;
        }

        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            return ReadRegisters(3, slaveAddress, startAddress, numberOfPoints);
        }

        public ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            return ReadRegisters(4, slaveAddress, startAddress, numberOfPoints);
        }

        public void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data)
        {
            byte[] pdu = new byte[6 + data.Length * 2];
            pdu[0] = 16;
            PutWord(pdu, 1, startAddress);
            PutWord(pdu, 3, (ushort)data.Length);
            pdu[5] = (byte)(data.Length * 2);
            for (int i = 0; i < data.Length; i++)
                PutWord(pdu, 6 + 2 * i, data[i]);
            Request(slaveAddress, pdu);
        }

        private ushort[] ReadRegisters(byte function, byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            byte[] pdu = new byte[5];
            pdu[0] = function;
            PutWord(pdu, 1, startAddress);
            PutWord(pdu, 3, numberOfPoints);
            byte[] reply = Request(slaveAddress, pdu);
            if (reply.Length < 2 || reply[1] != numberOfPoints * 2 || reply.Length < 2 + reply[1])
                throw new IOException("Reply holds a wrong number of registers.");

            ushort[] registers = new ushort[numberOfPoints];
            for (int i = 0; i < numberOfPoints; i++)
                registers[i] = (ushort)(reply[2 + 2 * i] << 8 | reply[3 + 2 * i]);
            return registers;
        }

        private byte[] Request(byte slaveAddress, byte[] pdu)
        {
            if (Transport == null)
                throw new ObjectDisposedException(GetType().Name);
            return Transport.Request(slaveAddress, pdu);
        }

        private static void PutWord(byte[] buffer, int offset, ushort value)
        {
            buffer[offset] = (byte)(value >> 8);
            buffer[offset + 1] = (byte)value;
        }

        /// <summary>
        /// Closes the link and clears Transport.
        /// </summary>
        public void Dispose()
        {
            Transport?.Dispose();
            Transport = null;
        }
    }

    public class ModbusSerialMaster : ModbusMaster
    {
        private ModbusSerialMaster(ModbusTransport transport) : base(transport)
        {
        }

        public static ModbusSerialMaster CreateRtu(SerialPortAdapter serialPortAdapter)
        {
            return new ModbusSerialMaster(new RtuTransport(serialPortAdapter));
        }
    }

    public class ModbusIpMaster : ModbusMaster
    {
        private ModbusIpMaster(ModbusTransport transport) : base(transport)
        {
        }

        public static ModbusIpMaster CreateIp(TcpClient tcpClient)
        {
            return new ModbusIpMaster(new TcpTransport(tcpClient));
        }
    }
}
