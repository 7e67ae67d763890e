using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using ModbusDevice;
using multi_gw_control;
using Xunit;

namespace Tests.Gw
{
    /// <summary>
    /// What the gateway jobs of multi_gw_control rest on: ModbusOp against the device stand-in,
    /// the register conversions of Utils, and the config words of SysConfCB and LoraConf.
    /// </summary>
    public class ModbusOpTests : IDisposable
    {
        /// <summary>
        /// The test connects to whatever Port the server reports after Start; xUnit builds a new
        /// instance per test, so each test gets its own server.
        /// </summary>
        readonly DeviceServer device = new DeviceServer(0);
        readonly ModbusOp MB_op = new ModbusOp("127.0.0.1");

        public ModbusOpTests()
        {
            device.Start();
            MB_op.MBtcpClient = new modbusTcpClient(device.Port);
        }

        public void Dispose()
        {
            MB_op.MBtcpClient.disconnect();
            device.Stop();
        }

        [Fact]
        public void First_read_connects_and_returns_the_registers()
        {
            device.SetRegisters(1, 0x100, 1, 0, 20, 300, 3);

            Assert.Equal(new ushort[] { 1, 0, 20, 300, 3 }, MB_op.MB_read(0x100, 5));
        }

        [Fact]
        public void Short_write_goes_to_unit_id_1()
        {
            // MB_write returns null on success; the value is stored under unit 1 while unit 0
            // stays zero, so the op addresses unit 1.
            Assert.Null(MB_op.MB_write(0x4c00, new ushort[] { 0xe1 }));

            Assert.Equal(new ushort[] { 0xe1 }, device.GetRegisters(1, 0x4c00, 1));
            Assert.Equal(new ushort[] { 0 }, device.GetRegisters(0, 0x4c00, 1));
        }

        [Fact]
        public void Read_past_the_table_gives_null()
        {
            Assert.Null(MB_op.MB_read(0xFFFF, 2));
        }

        [Fact]
        public void Nothing_listening_gives_error_text_and_null()
        {
            // Binding to port 0 and stopping at once yields a local port with nothing listening on
            // it, so any connection attempt fails.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            ModbusOp dead = new ModbusOp("127.0.0.1");
            dead.MBtcpClient = new modbusTcpClient(port);

            // Failures show differently per call: the write returns text containing the error tag,
            // the read returns null.
            Assert.Contains("Error Modbus WRITE", dead.MB_write(0x200, new ushort[] { 1 }));
            Assert.Null(dead.MB_read(0x100, 1));
        }
    }

    public class UtilsTests
    {
        [Fact]
        public void Zone_name_to_registers_and_back()
        {
            ushort[] regs = Utils.CharArrayToUshortArray("Europe/Madrid".ToCharArray());

            Assert.Equal(7, regs.Length);
            // Two characters per register, the first in the low byte ('E' low, 'u' high); 13
            // characters round up to 7 registers, the last holding 'd' with a zero high byte.
            Assert.Equal(('u' << 8) | 'E', regs[0]);
            Assert.Equal('d', regs[6]);
            // a 40-register read of the same name ends at the first zero
            ushort[] read = new ushort[40];
            regs.CopyTo(read, 0);
            Assert.Equal("Europe/Madrid", Utils.UshortArrayToString(read));
        }

        [Fact]
        public void Float_to_two_registers_low_word_first_and_back()
        {
            ushort[] regs = new ushort[4];
            ushort index = 0;
            // Each call fills two registers and advances index by 2: 1.0f is 0x3F800000, stored
            // low word 0x0000 then high 0x3F80; -2.5f is 0xC0200000.
            Utils.floatToUshorts(regs, ref index, 1.0f);
            Utils.floatToUshorts(regs, ref index, -2.5f);

            Assert.Equal(new ushort[] { 0x0000, 0x3F80, 0x0000, 0xC020 }, regs);
            Assert.Equal(4, index);
            Assert.Equal(-2.5f, Utils.ushortsToFloat(regs[2], regs[3]));
        }

        [Fact]
        public void Mac_text_to_bytes_lowest_byte_first()
        {
            // With the dots removed, the 16 hex digits become 8 bytes in reverse order, so the
            // last pair, 81, comes first.
            byte[] mac = Utils.ConvertToByteArray("1A.2B.3C.4D.5E.6F.70.81".Replace(".", ""), 0);

            Assert.Equal(new byte[] { 0x81, 0x70, 0x6F, 0x5E, 0x4D, 0x3C, 0x2B, 0x1A }, mac);
            // A non-hex digit throws; odd-length "123" gives 0x23 and then the leftover 1 as 0x01.
            Assert.Throws<InvalidOperationException>(() => Utils.ConvertToByteArray("1G", 0));
            Assert.Equal(new byte[] { 0x23, 0x01 }, Utils.ConvertToByteArray("123", 0));
        }
    }

    public class HldRegistersTests
    {
        [Fact]
        public void Bit_fields_keep_their_width_and_take_all_their_registers()
        {
            StructBits narrow = new StructBits { bval = (ushort)0 };
            // Widths: a StructBits with ushort bval takes one register, BitArray(16) one,
            // BitArray(64) four and the ushort one, 7 in all.
            HldRegisters block = new HldRegisters("bits", 0, new List<MbusReg> {
                new MbusReg("narrow", narrow, "", "X4", ""), new MbusReg("b16", new BitArray(16), "", "X4", ""),
                new MbusReg("b64", new BitArray(64), "", "", ""), new MbusReg("after", (ushort)0, "", "", "") });
            Assert.Equal(7, block.GetNumberModbusReg());

            // b16 shows through its X4 format as "1234"; b64 takes registers 1 to 4, each split
            // low byte first into 1,0,2,0,3,0,4,0, and after still gets the seventh register.
            block.SaveRegisters(new ushort[] { 0x00F0, 0x1234, 1, 2, 3, 4, 9 });

            Assert.Equal((ushort)0x00F0, ((StructBits)block.GetVarByName("narrow")).bval);
            Assert.Equal("1234", block.RegList[1].Value);
            byte[] b64 = new byte[8];
            ((BitArray)block.GetVarByName("b64")).CopyTo(b64, 0);
            Assert.Equal(new byte[] { 1, 0, 2, 0, 3, 0, 4, 0 }, b64);
            Assert.Equal((ushort)9, block.GetVarByName("after"));
        }
    }

    public class ConfigWordTests
    {
        [Fact]
        public void SysConf_word_sets_the_options_and_an_option_sets_its_bit()
        {
            SysConfCB sysConf = new SysConfCB();
            // 0x1201_4011 sets bits 0, 4, 14 and 16 and puts 0x12 in the top byte, which is
            // zLimit.
            sysConf.config = 0x1201_4011;

            Assert.True(sysConf.enable_485);
            Assert.True(sysConf.slave_enable);
            Assert.True(sysConf.ChipId);
            Assert.True(sysConf.customMAC);
            Assert.False(sysConf.enable_serial);
            Assert.False(sysConf.encrypt_lora);
            Assert.Equal(0x12, sysConf.zLimit);

            // Clearing enable_485 turns 0x11 into 0x10, so it is bit 0; setting encrypt_lora adds
            // 0x2000, bit 13; all other bits and zLimit stay.
            sysConf.encrypt_lora = true;
            sysConf.enable_485 = false;
            Assert.Equal(0x1201_6010u, sysConf.config);
        }

        [Fact]
        public void LoRa_rawBits_to_fields_and_back()
        {
            LoraConf loConf = new LoraConf();
            // 0x0A7156: top byte 0x0A is TXpwr, then nibble 7 is SFactor, 1 is CodingRate and 5 is
            // BandWith; the low nibble 6 sets bits 1 and 2 (CRC_DIS, Explicit_EN) and leaves bits
            // 0 and 3 clear.
            loConf.rawBits = 0x0A7156;

            Assert.Equal(0x0A, loConf.TXpwr);
            Assert.Equal(7, loConf.SFactor);
            Assert.Equal(1, loConf.CodingRate);
            Assert.Equal(5, loConf.BandWith);
            Assert.True(loConf.CRC_DIS);
            Assert.True(loConf.Explicit_EN);
            Assert.False(loConf.LowDataRateOpt);
            Assert.False(loConf.FixPkLn_EN);

            // SFactor 9 replaces only its nibble (0x71 becomes 0x91) and LowDataRateOpt turns 6
            // into 7, so it is bit 0 and FixPkLn_EN is bit 3.
            loConf.SFactor = 9;
            loConf.LowDataRateOpt = true;
            Assert.Equal(0x0A9157u, loConf.rawBits);
        }
    }
}
