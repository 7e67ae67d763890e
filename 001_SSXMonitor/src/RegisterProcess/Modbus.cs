/*
 * Maps named, typed values onto blocks of 16-bit Modbus registers and moves those blocks to and
 * from a slave device. Each HldRegisters block holds MbusReg entries whose boxed nValue type fixes
 * how many registers each takes. LoadRegisters packs the entries into the mbReg array, and
 * SaveRegisters unpacks mbReg back into them and refreshes each formatted Value string. ComControl
 * reads a block through the serial or IP master from Modbus.Device, stores the frame in mbReg and
 * unpacks it, or packs a block and writes it. The block list is loaded from and saved to XML, and
 * loading sizes every mbReg so reads request the right register count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;

using System.Collections;
using System.Windows;

using Modbus.Device;

using System.Xml.Serialization;
using System.Net.Sockets;

namespace RegisterProcess
{
    /// <summary>
    /// One named value in a register block; the runtime type of nValue, not any declared type,
    /// decides its register width and how it is packed and unpacked.
    /// </summary>
    public class MbusReg
    {
        public string name { get; set; }

        /// <summary>
        /// Must hold a value of the intended type before counting or unpacking, because
        /// SaveRegisters picks the decoding by testing this type; byte, sbyte, 16, 32 and 64-bit
        /// integers, float, BitArray and StructBits are handled.
        /// </summary>
        public object nValue { get; set; }

        /// <summary>
        /// SaveRegisters rewrites this only when it is not null, so setting it to null turns off
        /// formatting for the entry.
        /// </summary>
        public string Value { get; set; }

        public string strFormat { get; set; }

        public string unit { get; set; }

        /// <summary>
        /// Starts with a null nValue, which counts as zero registers and stops LoadRegisters and
        /// SaveRegisters at this entry, so the entry needs a typed value before use.
        /// </summary>
        public MbusReg()
        {
            name = "";
            nValue = null;
            Value = "";
            strFormat = "";
            unit = "";
        }

        public MbusReg(string name, object nValue, string Value, string strFormat, string unit)
        {
            this.name = name;
            // nValue refers to the same value passed in, so a reference-type value such as
            // BitArray or StructBits is shared with the source entry.
            this.nValue = nValue;
            this.Value = Value;
            this.strFormat = strFormat;
            this.unit = unit;
        }
    }

    [Serializable()]
    public class BitsDictionary
    {
        public string key { get; set; }

        public int value { get; set; }

        public BitsDictionary()
        {
        }
    }

    /// <summary>
    /// The packing code in this file reads none of these fields; they only travel with the XML
    /// scheme inside a StructBits.
    /// </summary>
    [Serializable()]
    public class BitDescriptor
    {
        public string GroupName { get; set; }

        public byte nbits { get; set; }

        public List<BitsDictionary> label { get; set; }

        public BitDescriptor()
        {
        }
    }

    /// <summary>
    /// Bit-field register whose raw value is held in bval; a UInt32 bval takes two registers, any
    /// other bval, or none, is taken as UInt16 and takes one.
    /// </summary>
    [Serializable()]
    public class StructBits
    {
        public string bitsname { get; set; }
        public object bval { get; set; }

        public List<BitDescriptor> bits { get; set; }

        public StructBits()
        {
        }
    }

    /// <summary>
    /// Holding register class
    /// </summary>
    public class HldRegisters : ICloneable
    {
        /// <summary>
        /// GetRegListbyName, RdModBus and WrModBus find a block by this name with List.Find, which
        /// returns the first match, so a duplicate name hides every later block with that name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// First register address sent with every read and write of this block.
        /// </summary>
        public UInt16 StartAddr { get; set; }

        public List<MbusReg> RegList { get; set; }

        /// <summary>
        /// Raw register image of the block; its length sets how many registers RdModBus reads, and
        /// it is replaced by the received frame or rebuilt by LoadRegisters.
        /// </summary>
        public UInt16[] mbReg { get; set; }

        /// <summary>
        /// Leaves RegList and mbReg null, so the block counts zero registers and RdModBus and
        /// WrModBus return null for it until mbReg is sized, as ReadDeviceScheme does.
        /// </summary>
        public HldRegisters()
        {
            Name = "";
            StartAddr = UInt16.MaxValue;
            RegList = null;
            mbReg = null;
        }

        public HldRegisters(string listname, UInt16 address, List<MbusReg> List)
        {
            // Each entry is copied into a new MbusReg, so renaming an entry or assigning it a new
            // value here does not touch the source list.
            Name = listname;
            StartAddr = address;
            RegList = new List<MbusReg>();
            foreach (var q in List)
            {
                RegList.Add(new MbusReg(q.name, q.nValue, q.Value, q.strFormat, q.unit));
            }
            // Sizing must follow the copy loop, because GetNumberModbusReg counts from RegList;
            // the array starts zeroed.
            mbReg = new UInt16[GetNumberModbusReg()];
        }

        object ICloneable.Clone()
        {
            // The copy gets a fresh zeroed mbReg sized from RegList, not the current register
            // contents.
            return new HldRegisters(Name, StartAddr, RegList);
        }

        /// <summary>
        /// GetNumberModbusReg
        /// </summary>
        public UInt16 GetNumberModbusReg()
        {
            // Counts 16-bit registers for the list. Example: UInt16, float, UInt64 gives 1 + 2 + 4
            // = 7; three byte entries in a row add 2.
            UInt16 nRegs = 0;
            int n8bitreg = 0;

            if (RegList == null) return 0;

            // Width comes from the runtime type of nValue: 16-bit integers take 1 register, 32-bit
            // integers and float 2, 64-bit integers 4, and a BitArray Length / 16, so 32 bits take
            // 2 and any remainder under 16 bits is dropped. Bytes are tallied and paired at the
            // end, and any other type, including null, adds nothing.
            foreach (MbusReg el in RegList)
            {
                // A byte left alone before a wider value takes a register of its own.
                if (n8bitreg % 2 != 0 && !(el.nValue is byte || el.nValue is sbyte))
                    n8bitreg++;
                //запрашиваемые регистры 
                if (el.nValue is BitArray)
                    nRegs += (UInt16)(((BitArray)el.nValue).Length / 16);

                // A StructBits with a null bval takes one register, as LoadRegisters writes 0 for
                // it and SaveRegisters reads one register for it.
                if (el.nValue is StructBits)
                {
                    StructBits field = (StructBits)el.nValue;
                    nRegs += 1;

                    if (field.bval is UInt32)
                        nRegs += 1;
                }
                else if (el.nValue is UInt16 || el.nValue is Int16)
                    nRegs += 1;
                else if (el.nValue is UInt32 || el.nValue is Int32 || el.nValue is float)
                    nRegs += 2;
                else if (el.nValue is UInt64 || el.nValue is Int64)
                    nRegs += 4;
                else if (el.nValue is byte || el.nValue is sbyte)
                    n8bitreg++;
            }

            if (n8bitreg > 0)
            {
                // Bytes are packed two per register, so an odd count rounds up and a single byte
                // alone still gets one register.
                nRegs += (UInt16)((n8bitreg + 1) / 2);
                if (nRegs == 0)
                    nRegs += 1;
            }

            // Must stay in step with LoadRegisters, because the constructor and ReadDeviceScheme
            // size mbReg from this count, and RdModBus reads exactly that many registers.
            return nRegs;
        }

        public object GetVarByName(string varName)
        {
            // Uses the first entry with that name; for an unknown name Find returns null and
            // reading nValue throws NullReferenceException.
            return RegList.Find(x => x.name == varName).nValue;
        }

        public void SetVarByName(string varName, object val)
        {
            // Assigning a value of another type changes this entry's width and moves every later
            // entry to other registers, while mbReg keeps its old size until LoadRegisters
            // rebuilds it.
            RegList.Find(x => x.name == varName).nValue = val;
        }

        /// <summary>
        /// LoadRegisters by working structure
        /// </summary>
        public void LoadRegisters()
        {
            // Packs the block's own entries; WrModBus calls this just before sending mbReg.
            LoadRegisters(RegList);
        }

        /// <summary>
        /// Load modbus UInt16[] reg by working structure
        /// </summary>
        public void LoadRegisters(List<MbusReg> reg)
        {
            // x8flag is 1 while a byte waits in arr[0] for its partner and 0 otherwise; arr holds
            // the bytes of the entry being emitted.
            int x8flag = 0;
            List<UInt16> reglist = new List<UInt16>();
            byte[] arr = null;

            if (RegList == null)
                return;

            // Each value is split into 16-bit words by BitConverter, so on a little-endian machine
            // the low word comes first: UInt32 0x12345678 gives registers 0x5678 then 0x1234. An
            // entry of an unhandled type, including a null nValue, ends packing and leaves mbReg
            // unchanged.
            foreach (var el in reg)
            {
                // A byte left alone before a wider value is emitted in a register of its own.
                if (x8flag != 0 && !(el.nValue is byte || el.nValue is sbyte))
                    reglist.Add(BitConverter.ToUInt16(arr, 0));
                if (el.nValue is byte || el.nValue is sbyte)
                {
                    if (x8flag == 0)
                    {
                        arr = new Byte[] { Convert.ToByte(el.nValue), 0 };
                        x8flag++;
                        // Nothing is emitted yet; the register is written when the second byte
                        // arrives, or when the byte is left alone.
                        continue;
                    }
                    else
                    {
                        // The second byte fills the high half, so bytes 0x11 then 0x22 give
                        // register 0x2211 on a little-endian machine, emitted by the loop below.
                        arr[1] = Convert.ToByte(el.nValue);
                        x8flag = 0;
                    }
                }
                else if (el.nValue is UInt16)
                    arr = BitConverter.GetBytes((UInt16)el.nValue);
                else if (el.nValue is Int16)
                    arr = BitConverter.GetBytes((Int16)el.nValue);
                else if (el.nValue is UInt32)
                    arr = BitConverter.GetBytes((UInt32)el.nValue);
                else if (el.nValue is Int32)
                    arr = BitConverter.GetBytes((Int32)el.nValue);
                else if (el.nValue is UInt64)
                    arr = BitConverter.GetBytes((UInt64)el.nValue);
                else if (el.nValue is Int64)
                    arr = BitConverter.GetBytes((Int64)el.nValue);
                else if (el.nValue is float)
                    arr = BitConverter.GetBytes((float)el.nValue);
                else if (el.nValue is BitArray)
                {
                    //note: 16 bits in a group stored in ushort[] reg
                    BitArray ar = (BitArray)el.nValue;
                    // Count / 8 bytes, so 32 bits give 4 bytes and 2 registers; CopyTo puts bit 0
                    // in the lowest bit of the first byte.
                    arr = new byte[ar.Count / 8];
                    ar.CopyTo(arr, 0);
                }
                else if (el.nValue is StructBits)
                {
                    //note: 16 bits in a group stored in ushort[] reg
                    StructBits ar = el.nValue as StructBits;
                    // Any bval other than UInt32 goes through Convert.ToUInt16, so a value outside
                    // 0 to 65535 throws OverflowException, which WrModBus turns into a null
                    // result.
                    if (ar.bval is UInt32)
                        arr = BitConverter.GetBytes((UInt32)ar.bval);
                    else
                        arr = BitConverter.GetBytes(Convert.ToUInt16(ar.bval));
                }
                else
                    return;

                // After a lone byte was flushed at the top of this pass, clearing x8flag keeps it
                // from being flushed again by the next entry or by the final check.
                x8flag = 0;
                for (int n = 0; n < arr.Length; n += 2)
                    reglist.Add(BitConverter.ToUInt16(arr, n));
            }
            // A byte still waiting at the end of the list is emitted with a zero high half.
            if (x8flag != 0)
                reglist.Add(BitConverter.ToUInt16(arr, 0));

            // mbReg is replaced, so its length follows the packed count rather than its earlier
            // size.
            mbReg = new UInt16[reglist.Count];
            reglist.CopyTo(mbReg);
        }

        /// <summary>
        /// SaveRegisters to working structure
        /// </summary>
        public void SaveRegisters()
        {
            // Unpacks the block's own mbReg, which RdModBus has just replaced with the received
            // frame.
            SaveRegisters(mbReg);
        }

        /// <summary>
        /// Save modbus UInt16[] reg to working structure
        /// </summary>
        public void SaveRegisters(UInt16[] reg)
        {
            // nReg is the next register to read; x8flag says which half of it the next byte entry
            // takes, 0 for the low half and 1 for the high half.
            int nReg = 0;
            int x8flag = 0;
            byte[] arr = null;
            List<ushort> mm = new List<ushort>();

            // Values are formatted with en-US number rules, so a float gets a dot as its decimal
            // separator whatever the machine culture.
            System.Globalization.NumberFormatInfo nfi = new System.Globalization.CultureInfo("en-US", false).NumberFormat;

            if (RegList == null || reg == null)
                return;

            foreach (MbusReg el in RegList)
            {
                try
                {
                    // Unpacking must walk RegList in the same order and with the same type widths
                    // as LoadRegisters, otherwise every later entry moves to the wrong register.
                    // A byte left alone before a wider value had a register of its own.
                    if (x8flag != 0 && !(el.nValue is byte || el.nValue is sbyte))
                    {
                        x8flag = 0;
                        nReg++;
                    }
                    if (el.nValue is byte)
                    {
                        // The first byte of a pair takes the low half and the second the high
                        // half, as LoadRegisters packed them: register 0x2211 gives 0x11 then
                        // 0x22.
                        el.nValue = (byte)((reg[nReg]) >> (8 * x8flag++));
                        if (x8flag > 1)
                        {
                            x8flag = 0;
                            nReg++;
                        }

                        if (el.Value != null)
                            el.Value = ((byte)el.nValue).ToString(el.strFormat, nfi);
                    }
                    else if (el.nValue is sbyte)
                    {
                        // Same pairing for sbyte; the cast keeps the low 8 bits, so a half of 0xFF
                        // reads as -1.
                        el.nValue = (sbyte)((reg[nReg]) >> (8 * x8flag++));
                        if (x8flag > 1)
                        {
                            x8flag = 0;
                            nReg++;
                        }

                        if (el.Value != null)
                            el.Value = ((sbyte)el.nValue).ToString(el.strFormat, nfi);
                    }
                    else if (el.nValue is UInt16)
                    {
                        el.nValue = reg[nReg++];
                        if (el.Value != null)
                            el.Value = ((UInt16)el.nValue).ToString(el.strFormat, nfi);
                    }
                    else if (el.nValue is Int16)
                    {
                        // The cast reinterprets the register bits, so 0xFFFF reads as -1.
                        el.nValue = (Int16)reg[nReg++];
                        if (el.Value != null)
                            el.Value = ((Int16)el.nValue).ToString(el.strFormat, nfi);
                    }
                    else if (el.nValue is UInt32)
                    {
                        // The first register supplies the low two bytes, matching LoadRegisters:
                        // registers 0x5678 and 0x1234 give 0x12345678 on a little-endian machine.
                        arr = new byte[4];
                        BitConverter.GetBytes(reg[nReg++]).CopyTo(arr, 0);
                        BitConverter.GetBytes(reg[nReg++]).CopyTo(arr, 2);
                        el.nValue = BitConverter.ToUInt32(arr, 0);
                        if (el.Value != null)
                            el.Value = BitConverter.ToUInt32(arr, 0).ToString(el.strFormat, nfi);
                    }
                    else if (el.nValue is Int32)
                    {
                        arr = new byte[4];
                        BitConverter.GetBytes(reg[nReg++]).CopyTo(arr, 0);
                        BitConverter.GetBytes(reg[nReg++]).CopyTo(arr, 2);
                        el.nValue = BitConverter.ToInt32(arr, 0);
                        if (el.Value != null)
                            el.Value = BitConverter.ToInt32(arr, 0).ToString(el.strFormat, nfi);
                    }
                    else if (el.nValue is UInt64)
                    {
                        // Four registers, lowest word first, the order LoadRegisters wrote them.
                        arr = new byte[8];
                        BitConverter.GetBytes(reg[nReg++]).CopyTo(arr, 0);
                        BitConverter.GetBytes(reg[nReg++]).CopyTo(arr, 2);
                        BitConverter.GetBytes(reg[nReg++]).CopyTo(arr, 4);
                        BitConverter.GetBytes(reg[nReg++]).CopyTo(arr, 6);
                        el.nValue = BitConverter.ToUInt64(arr, 0);
                        if (el.Value != null)
                            el.Value = BitConverter.ToUInt64(arr, 0).ToString(el.strFormat, nfi);
                    }
                    else if (el.nValue is Int64)
                    {
                        arr = new byte[8];
                        BitConverter.GetBytes(reg[nReg++]).CopyTo(arr, 0);
                        BitConverter.GetBytes(reg[nReg++]).CopyTo(arr, 2);
                        BitConverter.GetBytes(reg[nReg++]).CopyTo(arr, 4);
                        BitConverter.GetBytes(reg[nReg++]).CopyTo(arr, 6);
                        el.nValue = BitConverter.ToInt64(arr, 0);
                        if (el.Value != null)
                            el.Value = BitConverter.ToInt64(arr, 0).ToString(el.strFormat, nfi);
                    }
                    else if (el.nValue is float)
                    {
                        // The float's bit pattern is rebuilt from two registers, low word first,
                        // with no numeric conversion.
                        arr = new byte[4];
                        BitConverter.GetBytes(reg[nReg++]).CopyTo(arr, 0);
                        BitConverter.GetBytes(reg[nReg++]).CopyTo(arr, 2);
                        el.nValue = BitConverter.ToSingle(arr, 0);
                        if (el.Value != null)
                            el.Value = BitConverter.ToSingle(arr, 0).ToString(el.strFormat, nfi);
                    }
                    else if (el.nValue is BitArray || el.nValue is StructBits)
                    {
                        // StructBits takes 2 bytes, or 4 bytes when bval is UInt32; a BitArray
                        // takes Count / 8 bytes, one register for each two.
                        int n = 2;

                        if (el.nValue is StructBits)
                        {
                            StructBits field = (StructBits)el.nValue;
                            if (field.bval != null)
                            {
                                if (field.bval is UInt32)
                                    n += 2;
                            }
                        }
                        else
                            n = ((BitArray)el.nValue).Count / 8;

                        arr = new byte[n];
                        BitConverter.GetBytes(reg[nReg++]).CopyTo(arr, 0);
                        // After the subtraction n is 0 only for a 2-byte value, which selects a
                        // UInt16 result; with 4 or more bytes the result comes from the first 4
                        // bytes as UInt32. So a 16-bit BitArray formats as UInt16, and a 48-bit
                        // one as the UInt32 of its first 32 bits.
                        n -= 2;
                        for (int b = 2; b < arr.Length; b += 2)
                            BitConverter.GetBytes(reg[nReg++]).CopyTo(arr, b);

                        // A StructBits keeps its object and only bval is replaced, so its bit
                        // descriptors survive and a non-UInt32 bval comes back as UInt16. A
                        // BitArray entry gets a new BitArray, so references to the old one no
                        // longer follow reads.
                        if (el.nValue is StructBits)
                            (el.nValue as StructBits).bval = (n == 0) ? (object)BitConverter.ToUInt16(arr, 0) : BitConverter.ToUInt32(arr, 0);
                        else
                            el.nValue = new BitArray(arr);

                        if (el.Value != null)
                            el.Value = (n == 0 ? BitConverter.ToUInt16(arr, 0) : BitConverter.ToUInt32(arr, 0)).ToString(el.strFormat, nfi);
                    }
                    else
                        return;
                }
                catch (Exception ex)
                {
                    // A frame shorter than the entries need raises IndexOutOfRangeException here,
                    // after earlier entries were already updated; RdModBus turns it into a null
                    // result.
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Calculate CRC
        /// </summary>
        public ushort crc16_update(ushort crc, ushort a)
        {
            // XORs a into crc, then shifts right eight times and folds in 0xA001 whenever the bit
            // shifted out is 1; callers pass the previous result back as crc. Example: crc 0 and a
            // 1 give 0xC0C1.
            crc ^= a;
            for (UInt16 i = 0; i < 8; i++)
            {
                if ((crc & 1) != 0)
                    crc = (UInt16)((crc >> 1) ^ 0xA001);
                else
                    crc = (UInt16)(crc >> 1);
            }
            return crc;
        }
    }

    /// <summary>
    /// Communication control class Master
    /// </summary>
    public class ComControl
    {
        /// <summary>
        /// slaveID
        /// </summary>
        public byte slaveID;
        /// <summary>
        /// ModbusMaster
        /// </summary>
        public object ModbusMaster;

        /// <summary>
        /// Construct
        /// </summary>
        public ComControl()
        {
            // ModbusMaster stays null here, so reads return null and writes do nothing until a
            // master is assigned.
            InitRegLists();
        }

        /// <summary>
        /// Construct
        /// </summary>
        /// <param name="mbMaster">ModbusMaster object</param>
        public ComControl(object mbMaster, byte SlvAddress)
        {
            // The read and write methods cast this to ModbusSerialMaster when its type name is
            // exactly that, and to ModbusIpMaster otherwise.
            ModbusMaster = mbMaster;
            // RdModBus and WrModBus pass this unit address with every request.
            slaveID = SlvAddress;
            InitRegLists();
        }

        /// <summary>
        /// InitRegLists
        /// </summary>
        private void InitRegLists()
        {
        }

        /// <summary>
        /// GetRegListbyName
        /// </summary>
        public HldRegisters GetRegListbyName(string List, List<HldRegisters> ModbusMap)
        {
            // Returns the first block with that name, or null when none matches.
            return ModbusMap.Find(x => x.Name == List);
        }

        /// <summary>
        /// Read Modbus input registers from Slave
        /// </summary>
        public ushort[] ReadInputRegisters(byte slaveID, ushort RegAddr, ushort nRegs)
        {
            // Returns null when no master is set or its Transport is null; exceptions from the
            // read reach the caller.
            ushort[] readData = null;
            if (ModbusMaster == null)
                return readData;

            // Any master with another type name goes to the IP branch; if it is not a
            // ModbusIpMaster, the as cast gives null and the method returns null without reading.
            if (ModbusMaster.GetType().Name == "ModbusSerialMaster")
            {
                ModbusSerialMaster _mbMaster = (ModbusSerialMaster)ModbusMaster;
                try
                {
                    if (_mbMaster?.Transport != null)
                        readData = _mbMaster.ReadInputRegisters(slaveID, RegAddr, nRegs);
                }
                catch (Exception)
                {
                    throw;
                }
            }
            else
            {
                ModbusIpMaster _mbMaster = ModbusMaster as ModbusIpMaster;
                try
                {
                    if (_mbMaster?.Transport != null)
                        readData = _mbMaster.ReadInputRegisters(slaveID, RegAddr, nRegs);
                }
                catch (Exception)
                {
                    throw;
                }
            }
            return readData;
        }

        /// <summary>
        /// WriteMultipleRegisters
        /// </summary>
        public void WriteMultipleRegisters(byte slaveID, ushort RegAddr, ushort[] data)
        {
            // Does nothing without a master; exceptions from the write reach the caller, and
            // WrModBus turns them into null.
            if (ModbusMaster == null)
                return;

            if (ModbusMaster.GetType().Name == "ModbusSerialMaster")
            {
                try
                {
                    (ModbusMaster as ModbusSerialMaster).WriteMultipleRegisters(slaveID, RegAddr, data);
                }
                catch
                {
                    throw;
                }
            }
            else
            {
                try
                {
                    (ModbusMaster as ModbusIpMaster).WriteMultipleRegisters(slaveID, RegAddr, data);
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }

        /// <summary>
        /// RdModBus
        /// </summary>
        public HldRegisters RdModBus(string name, List<HldRegisters> ModbusMap)
        {
            // An unknown name gives null to the overload below, which returns null.
            return RdModBus(ModbusMap.Find(x => x.Name == name));
        }

        /// <summary>
        /// ReadDataSet
        /// </summary>
        public HldRegisters RdModBus(HldRegisters Reg)
        {
            if (Reg == null || Reg.mbReg == null)
                return null;

            // Every failure, from the transport or from unpacking, comes back as null, so callers
            // cannot tell one failure from another.
            try
            {
                // The register count is the current length of mbReg, so mbReg must already be
                // sized for the block's entries.
                ushort[] Frame = ReadInputRegisters(slaveID, Reg.StartAddr, (ushort)Reg.mbReg.Length);

                if (Frame != null)
                {
                    // The frame replaces mbReg before unpacking, so a frame of another length
                    // changes the count requested next time.
                    Reg.mbReg = Frame;
                    Reg.SaveRegisters();
                    return Reg;
                }
                return null;
            }
            catch
            {
                //read error
                return null;
            }
        }

        public HldRegisters WrModBus(string name, List<HldRegisters> ModbusMap)
        {
            return WrModBus(ModbusMap.Find(x => x.Name == name));
        }

        /// <summary>
        /// WrModBus
        /// </summary>
        public HldRegisters WrModBus(HldRegisters Reg)
        {
            if (Reg == null || Reg.mbReg == null)
                return null;

            try
            {
                // mbReg is rebuilt from the current entry values before sending, so the null check
                // above only gates the call; the new length sets how many registers are written.
                Reg.LoadRegisters();
                WriteMultipleRegisters(slaveID, Reg.StartAddr, Reg.mbReg);
                return Reg;
            }
            catch (Exception)
            {
                // Packing and write failures alike return null.
                return null;
            }
        }

        /// <summary>
        /// Read Device Scheme registers
        /// </summary>
        public bool ReadDeviceScheme(string fname, ref List<HldRegisters> deviceScheme)
        {
            bool status = false;

            try
            {
                // These extra types let the serializer handle the classes where they appear inside
                // object-typed members such as nValue and bval.
                Type[] myTypes = { 
                        typeof(StructBits), 
                        typeof(BitDescriptor), 
                        typeof(BitsDictionary) 
                };

                XmlSerializer mySerializer = new XmlSerializer(typeof(List<HldRegisters>), myTypes);
                using (StreamReader myFileStream = new StreamReader(fname))
                {
                    // deviceScheme is replaced through ref; a missing file or invalid XML raises
                    // an exception that reaches the caller.
                    deviceScheme = (List<HldRegisters>)mySerializer.Deserialize(myFileStream);
                    myFileStream.Close();
                }

                status = (deviceScheme != null);
                if (status)
                {
                    // Each mbReg is replaced by a zeroed array counted from its RegList,
                    // discarding anything the file held, so RdModBus requests the right number of
                    // registers.
                    foreach (HldRegisters item in deviceScheme)
                        item.mbReg = new ushort[item.GetNumberModbusReg()];
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return status;
        }
        public bool WriteDeviceScheme(string fname, List<HldRegisters> deviceScheme)
        {
            bool status = false;

            try
            {
                Type[] myTypes = { 
                        typeof(StructBits), 
                        typeof(BitDescriptor), 
                        typeof(BitsDictionary) 
                };

                XmlSerializer mySerializer = new XmlSerializer(typeof(List<HldRegisters>), myTypes);
                // StreamWriter replaces any existing file with this name.
                using (StreamWriter myWriter = new StreamWriter(fname))
                {
                    // Every public read-write property is written, including each block's current
                    // mbReg contents, which ReadDeviceScheme discards on load.
                    mySerializer.Serialize(myWriter, deviceScheme);
                    myWriter.Close();
                }
                status = true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            // Failures come through as exceptions.
            return status;
        }
    }
}
