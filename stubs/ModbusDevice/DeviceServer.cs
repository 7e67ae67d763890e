// Stand-in for the field devices (an SSX box, a gateway and its slaves): a plain Modbus TCP
// device on 127.0.0.1. Each port keeps one register table per unit id, all zeros at first;
// functions 3 and 4 read from it and 16 stores into it. Any other function, or an address past
// the table, gets an exception reply.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ModbusDevice
{
    public class DeviceServer
    {
        public const int TableSize = 0x10000;
        private const byte IllegalFunction = 1;
        private const byte IllegalDataAddress = 2;
        private const byte IllegalDataValue = 3;

        private readonly TcpListener listener;
        private readonly Dictionary<byte, ushort[]> tables = new Dictionary<byte, ushort[]>();

        /// <summary>
        /// Port 0 takes a free port; Port tells which once started.
        /// </summary>
        public DeviceServer(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        public void Start()
        {
            listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        public void SetRegisters(byte unitId, ushort address, params ushort[] values)
        {
            lock (tables)
                values.CopyTo(Table(unitId), address);
        }

        public ushort[] GetRegisters(byte unitId, ushort address, int count)
        {
            ushort[] values = new ushort[count];
            lock (tables)
                Array.Copy(Table(unitId), address, values, 0, count);
            return values;
        }

        private ushort[] Table(byte unitId)
        {
            ushort[] table;
            if (!tables.TryGetValue(unitId, out table))
                tables[unitId] = table = new ushort[TableSize];
            return table;
        }

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // the listener was stopped
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    while (true)
                    {
                        byte[] header = ReadExactly(stream, 7);
                        if (header == null)
                            return;
                        int length = header[4] << 8 | header[5];
                        if (length < 2)
                            return;
                        byte[] pdu = ReadExactly(stream, length - 1);
                        if (pdu == null)
                            return;

                        byte[] reply = Answer(header[6], pdu);
                        byte[] frame = new byte[7 + reply.Length];
                        Array.Copy(header, frame, 4);
                        frame[4] = (byte)((reply.Length + 1) >> 8);
                        frame[5] = (byte)(reply.Length + 1);
                        frame[6] = header[6];
                        reply.CopyTo(frame, 7);
                        stream.Write(frame, 0, frame.Length);
                    }
                }
                catch (IOException)
                {
                    // the master closed the link
                }
            }
        }

        /// <summary>
        /// Builds the reply PDU to one request PDU for the given unit id.
        /// </summary>
        private byte[] Answer(byte unitId, byte[] pdu)
        {
            byte function = pdu[0];
            if ((function != 3 && function != 4 && function != 16) || pdu.Length < 5)
                return new byte[] { (byte)(function | 0x80), IllegalFunction };

            int address = pdu[1] << 8 | pdu[2];
            int count = pdu[3] << 8 | pdu[4];
            // Write counts up to 125 pass here, though Modbus caps function 16 at 123 registers.
            // The byte count in pdu[5] is never compared with count.
            if (count < 1 || count > 125 || (function == 16 && pdu.Length < 6 + 2 * count))
                return new byte[] { (byte)(function | 0x80), IllegalDataValue };
            if (address + count > TableSize)
                return new byte[] { (byte)(function | 0x80), IllegalDataAddress };

            lock (tables)
            {
                ushort[] table = Table(unitId);
                if (function == 16)
                {
                    for (int i = 0; i < count; i++)
                        table[address + i] = (ushort)(pdu[6 + 2 * i] << 8 | pdu[7 + 2 * i]);
                    return new byte[] { 16, pdu[1], pdu[2], pdu[3], pdu[4] };
                }

                byte[] reply = new byte[2 + 2 * count];
                reply[0] = function;
                reply[1] = (byte)(2 * count);
                for (int i = 0; i < count; i++)
                {
                    reply[2 + 2 * i] = (byte)(table[address + i] >> 8);
                    reply[3 + 2 * i] = (byte)table[address + i];
                }
                return reply;
            }
        }

        /// <summary>
        /// Returns null when the link closes before count bytes arrive.
        /// </summary>
        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] data = new byte[count];
            int n = 0;
            while (n < data.Length)
            {
                int got = stream.Read(data, n, data.Length - n);
                if (got <= 0)
                    return null;
                n += got;
            }
            return data;
        }
    }
}
