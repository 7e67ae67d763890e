using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using Modbus.Device;
using ModbusDevice;
using RegisterProcess;
using SSXMonitor;
using Xunit;

namespace Tests
{
    /// <summary>
    /// SSXMonitor's jobs below its windows: the scheme file, and ComControl over ModbusIpMaster
    /// to the device stand-in, as MainWindow and WinConfig join them.
    /// </summary>
    public class SSXMonitorTests : IDisposable
    {
        const byte Slave = 100;
        readonly DeviceServer device = new DeviceServer(0);
        readonly TcpClient tcp = new TcpClient();
        readonly ComControl drvControl;
        List<HldRegisters> scheme;

        public SSXMonitorTests()
        {
            device.Start();
            tcp.Connect("127.0.0.1", device.Port);
            drvControl = new ComControl(ModbusIpMaster.CreateIp(tcp), Slave);
            // A ComControl with no master is enough to load the scheme; the ref argument fills the
            // scheme field that every test starts from.
            new ComControl().ReadDeviceScheme("SSX_registers_SLVANCFG.xml", ref scheme);
        }

        public void Dispose()
        {
            tcp.Close();
            device.Stop();
        }

        [Fact]
        public void Shipped_scheme_opens_with_sized_config_groups()
        {
            Assert.Equal(new[] { "CfgReg_Sys", "CfgReg_Analog" }, scheme.ConvertAll(h => h.Name));
            // StructBits(16) + two bytes + uint = 4; float + float + short + ushort = 6
            Assert.Equal(4, scheme[0].mbReg.Length);
            Assert.Equal(6, scheme[1].mbReg.Length);
            StructBits config = (StructBits)scheme[0].GetVarByName("Config");
            Assert.Equal("Enabled", config.bits[0].label[1].key);
        }

        [Fact]
        public void Saved_scheme_reads_back()
        {
            string file = Path.GetTempFileName();
            // K is changed before saving so the read-back proves the value, not just a default,
            // survives the file.
            scheme[1].SetVarByName("K", 2.5f);
            new ComControl().WriteDeviceScheme(file, scheme);

            List<HldRegisters> back = null;
            Assert.True(new ComControl().ReadDeviceScheme(file, ref back));
            File.Delete(file);
            Assert.Equal(0x4200, back[1].StartAddr);
            Assert.Equal(2.5f, back[1].GetVarByName("K"));
            // Value types survive the file: Threshold comes back as short and Config's bval as
            // ushort.
            Assert.IsType<short>(back[1].GetVarByName("Threshold"));
            Assert.IsType<ushort>(((StructBits)back[0].GetVarByName("Config")).bval);
        }

        [Fact]
        public void Read_group_decodes_the_device_registers()
        {
            // At 0x4C00, 0x000B is Config; 0x0512 splits low byte first into ConfigHigh 0x12 and
            // ZLimit 0x05; 0x2345 and 0x0001 form DataLogInterval low word first, 0x00012345.
            device.SetRegisters(Slave, 0x4C00, 0x000B, 0x0512, 0x2345, 0x0001);

            // The group is looked up by name in the scheme; RegList values come back formatted,
            // Config as four hex digits.
            HldRegisters sys = drvControl.RdModBus("CfgReg_Sys", scheme);

            Assert.NotNull(sys);
            Assert.Equal((ushort)0x000B, ((StructBits)sys.GetVarByName("Config")).bval);
            Assert.Equal((byte)0x12, sys.GetVarByName("ConfigHigh"));
            Assert.Equal((byte)0x05, sys.GetVarByName("ZLimit"));
            Assert.Equal(0x00012345u, sys.GetVarByName("DataLogInterval"));
            Assert.Equal("000B", sys.RegList[0].Value);
        }

        [Fact]
        public void Send_group_stores_the_packed_registers()
        {
            HldRegisters analog = scheme[1];
            // Expected packing from 0x4200: K 1.0f gives 0x0000, 0x3F80; Offset -2.0f (0xC0000000)
            // gives 0x0000, 0xC000; Threshold -1 gives 0xFFFF; Gain stays 300.
            analog.SetVarByName("K", 1.0f);
            analog.SetVarByName("Offset", -2.0f);
            analog.SetVarByName("Threshold", (short)-1);
            analog.SetVarByName("Gain", (ushort)300);

            // Unlike ModbusOp.MB_write, success here is a non-null result.
            Assert.NotNull(drvControl.WrModBus(analog));

            Assert.Equal(new ushort[] { 0x0000, 0x3F80, 0x0000, 0xC000, 0xFFFF, 300 }, device.GetRegisters(Slave, 0x4200, 6));
        }

        [Fact]
        public void Save_to_NVM_writes_the_command_at_0x4F00()
        {
            // The command value CMD_CFG_SAVE, 240 as stored, is followed by 1 and written straight
            // through the master.
            drvControl.WriteMultipleRegisters(drvControl.slaveID, 0x4F00, new ushort[] { (ushort)WinConfig.eCOMMAND.CMD_CFG_SAVE, 1 });

            Assert.Equal(new ushort[] { 240, 1 }, device.GetRegisters(Slave, 0x4F00, 2));
        }

        [Fact]
        public void Slave_exception_reply_makes_the_read_fail()
        {
            // The same six-register layout placed at 0xFFFF runs past the table; the slave's
            // exception reply comes back as null, not as a thrown exception.
            HldRegisters past_end = new HldRegisters("CfgReg_End", 0xFFFF, scheme[1].RegList);

            Assert.Null(drvControl.RdModBus(past_end));
        }

        [Fact]
        public void Byte_pairs_pack_first_byte_low()
        {
            HldRegisters pair = new HldRegisters("pair", 0, new List<MbusReg> {
                new MbusReg("lo", (byte)0x34, "", "", ""), new MbusReg("hi", (byte)0x12, "", "", "") });
            Assert.Equal(1, pair.GetNumberModbusReg());

            // LoadRegisters packs the two bytes into one register, the first byte low (0x34) and
            // the second high (0x12); SaveRegisters splits them the same way.
            pair.LoadRegisters();
            Assert.Equal(new ushort[] { 0x1234 }, pair.mbReg);

            pair.SaveRegisters(new ushort[] { 0xABCD });
            Assert.Equal((byte)0xCD, pair.GetVarByName("lo"));
            Assert.Equal((byte)0xAB, pair.GetVarByName("hi"));
        }

        [Fact]
        public void Wide_values_go_low_word_first()
        {
            HldRegisters wide = new HldRegisters("wide", 0, new List<MbusReg> {
                new MbusReg("u32", 0x00012345u, "", "", ""), new MbusReg("i64", -2L, "", "", "") });
            // A uint takes two registers and a long four.
            Assert.Equal(6, wide.GetNumberModbusReg());

            wide.LoadRegisters();
            // -2L is 0xFFFFFFFFFFFFFFFE, so the low word 0xFFFE comes first, then three 0xFFFF.
            Assert.Equal(new ushort[] { 0x2345, 0x0001, 0xFFFE, 0xFFFF, 0xFFFF, 0xFFFF }, wide.mbReg);

            wide.SaveRegisters(new ushort[] { 0x0001, 0x0002, 5, 0, 0, 0 });
            Assert.Equal(0x00020001u, wide.GetVarByName("u32"));
            Assert.Equal(5L, wide.GetVarByName("i64"));
        }

        [Fact]
        public void StructBits_keep_their_width()
        {
            StructBits narrow = new StructBits { bval = (ushort)0 };
            StructBits wide = new StructBits { bval = 0u };
            HldRegisters bits = new HldRegisters("bits", 0, new List<MbusReg> {
                new MbusReg("narrow", narrow, "", "X4", ""), new MbusReg("wide", wide, "", "X8", "") });
            // The type of bval sets the width: a ushort takes one register and a uint two, 3 in
            // all.
            Assert.Equal(3, bits.GetNumberModbusReg());

            // SaveRegisters writes into the StructBits instances passed in, checked directly
            // below: 0x5678 low and 0x1234 high give 0x12345678, shown as eight hex digits through
            // X8.
            bits.SaveRegisters(new ushort[] { 0x00F0, 0x5678, 0x1234 });

            Assert.Equal((ushort)0x00F0, narrow.bval);
            Assert.Equal(0x12345678u, wide.bval);
            Assert.Equal("12345678", bits.RegList[1].Value);
            bits.LoadRegisters();
            Assert.Equal(new ushort[] { 0x00F0, 0x5678, 0x1234 }, bits.mbReg);
        }

        [Fact]
        public void Wide_BitArray_and_unset_StructBits_take_their_registers()
        {
            // With bval never set, the field still takes one register and holds a ushort after
            // saving.
            StructBits unset = new StructBits();
            HldRegisters bits = new HldRegisters("bits", 0, new List<MbusReg> {
                new MbusReg("b64", new BitArray(64), "", "", ""), new MbusReg("unset", unset, "", "X4", ""),
                new MbusReg("after", (ushort)7, "", "", "") });
            Assert.Equal(6, bits.GetNumberModbusReg());

            bits.LoadRegisters();
            Assert.Equal(new ushort[] { 0, 0, 0, 0, 0, 7 }, bits.mbReg);

            // b64 takes registers 1 to 4, each low byte first; unset gets 0x00F0; after gets the
            // sixth register.
            bits.SaveRegisters(new ushort[] { 1, 2, 3, 4, 0x00F0, 5 });
            byte[] b64 = new byte[8];
            ((BitArray)bits.GetVarByName("b64")).CopyTo(b64, 0);
            Assert.Equal(new byte[] { 1, 0, 2, 0, 3, 0, 4, 0 }, b64);
            Assert.Equal((ushort)0x00F0, unset.bval);
            Assert.Equal((ushort)5, bits.GetVarByName("after"));
        }

        [Fact]
        public void Lone_byte_takes_a_register_of_its_own()
        {
            // A byte shares a register only with a byte next to it: b1 comes before a ushort and
            // last ends the list, so each takes its own register with a zero high byte, while lo
            // and hi share one, 4 in all.
            HldRegisters mixed = new HldRegisters("mixed", 0, new List<MbusReg> {
                new MbusReg("b1", (byte)0x11, "", "", ""), new MbusReg("w", (ushort)0x2222, "", "", ""),
                new MbusReg("lo", (byte)0x34, "", "", ""), new MbusReg("hi", (byte)0x12, "", "", ""),
                new MbusReg("last", (byte)0x55, "", "", "") });
            Assert.Equal(4, mixed.GetNumberModbusReg());

            mixed.LoadRegisters();
            Assert.Equal(new ushort[] { 0x0011, 0x2222, 0x1234, 0x0055 }, mixed.mbReg);

            // Lone bytes are read from the low byte of their register, 0x66 and 0x88, and the
            // shared register splits into lo 0xCD and hi 0xAB.
            mixed.SaveRegisters(new ushort[] { 0x0066, 0x7777, 0xABCD, 0x0088 });
            Assert.Equal((byte)0x66, mixed.GetVarByName("b1"));
            Assert.Equal((ushort)0x7777, mixed.GetVarByName("w"));
            Assert.Equal((byte)0xCD, mixed.GetVarByName("lo"));
            Assert.Equal((byte)0xAB, mixed.GetVarByName("hi"));
            Assert.Equal((byte)0x88, mixed.GetVarByName("last"));
        }
    }
}
