/*
 * Wraps one TCP connection and the Modbus IP master built on it. connect must run before read or
 * write, because master stays null until a connection succeeds; each connect closes the previous
 * socket and builds a new client and master. read fetches input registers while write sets holding
 * registers, so the two address different Modbus tables. The CRC helpers do not touch the
 * connection.
 */
using Modbus.Device;
using System;
using System.Diagnostics;
using System.Net.Sockets;

namespace multi_gw_control
{
    public class modbusTcpClient
    {

        public System.Net.Sockets.TcpClient client;
        public ModbusIpMaster master;
        private int Port;
        private string ipAddr;
        private static UInt16 P_CRC16 = 0xA001;
        private static UInt16 INIT_CRC16 = 0xFFFF;
        public modbusTcpClient(int port)
        {
            client = new TcpClient();
            Port = port;
        }

        public void connect(string ipAddr)
        {
            client.Close();
            client = new TcpClient();
            client.SendTimeout = 1000;
            client.ReceiveTimeout = 1000;
            this.ipAddr = ipAddr;
            var result = client.BeginConnect(ipAddr, Port, null, null);

            // BeginConnect returns at once; the wait caps the attempt at 5 seconds, and a timeout
            // throws to the caller, which is how ModbusOp's retry learns that a reconnect failed.
            var success = result.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(5));

            if (!success)
            {
                throw new Exception("Failed to connect.");
            }
            master = ModbusIpMaster.CreateIp(client);
            master.Transport.ReadTimeout = 3000;


        }
        public UInt16 crc16_update(UInt16 crc, byte a)
        {
            UInt32 i;

            crc ^= a;

            for (i = 0; i < 8; ++i)
            {
                if (((uint)crc & 1) != 0) crc = (ushort)(((uint)crc >> 1) ^ P_CRC16);
                else crc >>= 1;
            }

            return crc;
        }
        /// <summary>
        /// Covers data[start] through data[start+length-1]; if start+length runs past the array,
        /// the method throws.
        /// </summary>
        public UInt16 CRC16(byte[] data, UInt16 start, UInt16 length)
        {
            UInt32 i;
            UInt16 crc = INIT_CRC16;

            for (i = start; i < start + length; ++i)
            {
                crc = crc16_update(crc, data[i]);
            }

            return crc;
        }

        public ushort[] read(ushort startAddress, ushort numInputs, byte slaveId)
        {
            ushort[] result = null;

            result = master.ReadInputRegisters(slaveId, startAddress, numInputs);


            return result;
        }

        public void write(ushort startAddress, ushort[] reg_values, byte slvId)
        {

            master.WriteMultipleRegisters(slvId, startAddress, reg_values);

        }
        public void disconnect()
        {
            client.Close();
        }
    }
}
