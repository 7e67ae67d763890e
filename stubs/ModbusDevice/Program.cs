// Stand-in for the field devices: ModbusDevice.exe PORT [PORT ...] serves a plain Modbus TCP
// device on 127.0.0.1 at each port until Enter is pressed.
using System;
using System.Collections.Generic;

namespace ModbusDevice
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: ModbusDevice.exe PORT [PORT ...]   (502 for SSXMonitor; 5020 5030 for multi_gw_control)");
                return 2;
            }
            List<DeviceServer> servers = new List<DeviceServer>();
            foreach (string arg in args)
            {
                DeviceServer server = new DeviceServer(int.Parse(arg));
                server.Start();
                servers.Add(server);
                Console.WriteLine("Modbus device on 127.0.0.1:" + server.Port);
            }
            Console.WriteLine("Press Enter to stop.");
            Console.ReadLine();
            foreach (DeviceServer server in servers)
                server.Stop();
            return 0;
        }
    }
}
