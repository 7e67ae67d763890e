/*
 * Maps named, typed values onto blocks of 16-bit Modbus holding registers and moves those blocks
 * to and from one slave device. HldRegisters keeps an ordered list of MbusReg entries starting at
 * a register address, and its mbReg array is the raw word buffer. The word count of that buffer
 * comes from each entry's runtime value type. LoadRegisters packs the typed values into words
 * before a write, and SaveRegisters unpacks the words of a read back into typed values and
 * formatted text. ComControl sends and receives a block through a ModbusSerialMaster for a single
 * slave ID, and it loads or stores the whole block list as XML, sizing every block's mbReg after
 * loading.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Serialization;
using Modbus.Device;


namespace multi_gw_control
{
    /// <summary>
    /// One named value in a block. The runtime type of nValue decides how many registers the value
    /// takes and how its words are decoded. Value holds the text form built with strFormat.
    /// </summary>
    public class MbusReg
    {

        public string name { get; set; }
        /// <summary>
        /// The runtime type works as the type tag. The default empty string matches none of the
        /// handled types, so it counts zero registers and makes LoadRegisters and SaveRegisters
        /// return when they reach this entry.
        /// </summary>
        public object nValue { get; set; }
        /// <summary>
        /// SaveRegisters rewrites this only when it is non-null, so setting it to null turns off
        /// text formatting for this entry.
        /// </summary>
        public string Value { get; set; }
        /// <summary>
        /// Numeric format string passed to ToString together with en-US number formatting.
        /// </summary>
        public string strFormat { get; set; }
        public string unit { get; set; }

        public MbusReg()
        {
            name = "";
            nValue = "";
            Value = "";
            strFormat = "";
            unit = "";

        }
        public MbusReg(string _name, object _nValue, string _Value, string _strFormat, string _unit)
        {
            name = _name;
            nValue = _nValue;
            Value = _Value;
            strFormat = _strFormat;
            unit = _unit;
        }
    }

    /// <summary>
    /// A label-to-number pair. ComControl registers this type with its XmlSerializer so the pair
    /// can appear inside a scheme file.
    /// </summary>
    [Serializable]
    public class BitsDictionary
    {
        public string key { get; set; }
        public int value { get; set; }

    }

    /// <summary>
    /// Names a group of nbits bits with optional labels. The packing and unpacking code here does
    /// not read its fields.
    /// </summary>
    [Serializable]
    public class BitDescriptor
    {
        public string GroupName { get; set; }
        public byte nbits { get; set; }
        public List<BitsDictionary>? label { get; set; }
    }

    /// <summary>
    /// A bit field whose raw value lives in bval: a ushort there takes one register and a uint
    /// takes two. The bits list only describes the field.
    /// </summary>
    [Serializable]
    public class StructBits
    {
        public string bitsname { get; set; }
        public object bval { get; set; }
        public List<BitDescriptor> bits { get; set; }


    }
    /// <summary>
    /// A contiguous block of holding registers starting at StartAddr. mbReg is the word buffer
    /// exchanged with the device and must match the count that GetNumberModbusReg gives for
    /// RegList.
    /// </summary>
    public class HldRegisters : ICloneable
    {
        
        public string Name { get; set; }
        public UInt16 StartAddr { get; set; }
        public List<MbusReg> ?RegList { get; set; }
        public ushort []? mbReg { get; set; }

        public HldRegisters()
        {
            Name = "";
            StartAddr = 0xffff;
            RegList = null;
            mbReg = null;
        }
        /// <summary>
        /// Builds a new MbusReg for each entry of the given list and then sizes mbReg from the
        /// copy. Boxed numbers need no copy because they are replaced rather than changed. A
        /// StructBits object is copied, but its bits list stays shared with the source.
        /// </summary>
        public HldRegisters(string listname, UInt16 address, List<MbusReg> List)
        {

            Name = listname;
            StartAddr = address;
            RegList = new List<MbusReg>();
            // A bit field is copied, so a block and its clone do not share the value that a read
            // updates in place.
            foreach (MbusReg reg in List)
                RegList.Add(new MbusReg(reg.name, reg.nValue is StructBits sb ? new StructBits { bitsname = sb.bitsname, bval = sb.bval, bits = sb.bits } : reg.nValue, reg.Value, reg.strFormat, reg.unit));
            mbReg = new ushort[GetNumberModbusReg()];

        }
        /// <summary>
        /// Copies the block through the list constructor. RegList must not be null here.
        /// </summary>
        object ICloneable.Clone()
        {
            return new HldRegisters(this.Name, this.StartAddr, this.RegList!);
        }
        /// <summary>
        /// Counts registers by value type: 1 for short or ushort, 2 for int, uint or float, 4 for
        /// long or ulong, Length/16 for a BitArray, and 1 or 2 for a StructBits depending on
        /// whether bval is ushort or uint. A StructBits with a null bval counts one, as ushort 0.
        /// </summary>
        public UInt16 GetNumberModbusReg()
        {
            UInt16 NMBregs = 0;
            if (RegList == null)
                return 0;
            foreach (MbusReg i in RegList)
            {
                // For example, a BitArray of 32 bits counts 32/16 = 2 registers.
                if (i.nValue is BitArray)
                    NMBregs += (UInt16)(((BitArray)i.nValue).Length/16);

                else if (i.nValue is StructBits)
                {
                    StructBits myvar = (StructBits)i.nValue;
                    NMBregs++;
                    if (myvar.bval is uint) NMBregs++;
                    
                }
                
                else if((i.nValue is ushort) || (i.nValue is short)) 
                    NMBregs++;
                
                else if((i.nValue is uint) || (i.nValue is int) || (i.nValue is float)) 
                    NMBregs += 2; 

                else if((i.nValue is ulong) || (i.nValue is long)) 
                    NMBregs += 4;

            }
            return NMBregs;

        }

        
        /// <summary>
        /// Returns the nValue of the first entry with a matching name. An unknown name makes the
        /// forced dereference throw NullReferenceException.
        /// </summary>
        public object GetVarByName(string varName)
        {
            return RegList!.Find(x => x.name == varName)!.nValue;

        }
        /// <summary>
        /// Giving an entry a value of another type changes the block's register count, but mbReg is
        /// not resized here. Keep the type the scheme gave the entry.
        /// </summary>
        public void SetVarByName(string varName, object val)
        {
            RegList!.Find(x => x.name == varName)!.nValue = val;
            

        }




        public void LoadRegisters()
        {
            LoadRegisters(this.RegList!);
        }
        /// <summary>
        /// Packs every entry of reg into words, in list order. BitConverter gives the value's bytes
        /// in host byte order, and each pair of bytes becomes one word, so on a little-endian host
        /// the low word comes first. For example, the uint 0x12345678 becomes the words 0x5678 and
        /// 0x1234.
        /// </summary>
        public void LoadRegisters(List<MbusReg> reg)
        {
            
            List<ushort> list = new List<ushort>();
            // The check is on the block's own list, even when a different list is passed in.
            if (RegList == null)
                return;

            foreach (MbusReg i in reg)
            {
                byte[] bytes;

                if (i.nValue is ushort) bytes = BitConverter.GetBytes((ushort)i.nValue!);
                else if (i.nValue is short) bytes = BitConverter.GetBytes((short)i.nValue!);
                else if (i.nValue is uint) bytes = BitConverter.GetBytes((uint)i.nValue!);
                else if (i.nValue is int) bytes = BitConverter.GetBytes((int)i.nValue!);
                else if (i.nValue is ulong) bytes = BitConverter.GetBytes((ulong)i.nValue!);
                else if (i.nValue is long) bytes = BitConverter.GetBytes((long)i.nValue!);
                else if (i.nValue is float) bytes = BitConverter.GetBytes((float)i.nValue!);
                else if (i.nValue is BitArray)
                {
                    BitArray myvar = (BitArray)i.nValue!;
                    bytes = new byte[myvar.Count / 8];
                    myvar.CopyTo(bytes, 0);
                }

                else if (i.nValue is StructBits)
                {
                    StructBits myvar = i.nValue as StructBits;
                    if (myvar!.bval is uint) bytes = BitConverter.GetBytes((uint)myvar.bval!);
                    else bytes = BitConverter.GetBytes(Convert.ToUInt16(myvar.bval));
                }

                else return;

                for (int k = 0; k < bytes.Length; k += 2)
                    list.Add(BitConverter.ToUInt16(bytes, k));

            }
            // mbReg is replaced with an array of exactly the packed length, so WrModBus writes as
            // many words as the current types need.
            mbReg = new ushort[list.Count];
            list.CopyTo(mbReg);

        }




        public void SaveRegisters()
        {
            SaveRegisters(this.mbReg!);
        }
        /// <summary>
        /// Walks the entries in the same order as LoadRegisters and uses j as a cursor into reg.
        /// Each entry's current type decides how many words it takes and how they are joined back
        /// in host byte order. For example, the words 0x5678 and 0x1234 rebuild the uint
        /// 0x12345678. If reg holds fewer words than the entries need, IndexOutOfRangeException is
        /// thrown.
        /// </summary>
        public void SaveRegisters(ushort[] reg)
        {
            int j = 0;
            List<ushort> list = new List<ushort>();
            byte[]? bytes = null;


            // Fixed en-US formatting keeps the decimal separator a period whatever the machine's
            // culture is.
            NumberFormatInfo provider = new CultureInfo("en-US", false).NumberFormat;

            if (RegList == null)
                return;
            foreach (MbusReg i in RegList!)
            {
                

                try
                {
                    if (i.nValue is ushort)
                    {
                        i.nValue = reg[j++];
                        if (i.Value != null)
                            i.Value = ((ushort)i.nValue!).ToString(i.strFormat, provider);
                    }

                    else if (i.nValue is short)
                    {
                        // The cast keeps the bits of the word, so 0xFFFF becomes -1.
                        i.nValue = (short)reg[j++];
                        if (i.Value != null)

                            i.Value = ((short)i.nValue!).ToString(i.strFormat, provider);

                    }

                    else if (i.nValue is uint)
                    {

                        bytes = new byte[4];

                        BitConverter.GetBytes(reg[j++]).CopyTo(bytes, 0);
                        BitConverter.GetBytes(reg[j++]).CopyTo(bytes, 2);
                        i.nValue = BitConverter.ToUInt32(bytes, 0);
                        if (i.Value != null)

                            i.Value = BitConverter.ToUInt32(bytes, 0).ToString(i.strFormat, provider);
                    }

                    else if (i.nValue is int)
                    {

                        bytes = new byte[4];

                        BitConverter.GetBytes(reg[j++]).CopyTo(bytes, 0);
                        BitConverter.GetBytes(reg[j++]).CopyTo(bytes, 2);
                        i.nValue = BitConverter.ToInt32(bytes, 0);
                        if (i.Value != null)
                            i.Value = BitConverter.ToInt32(bytes, 0).ToString(i.strFormat, provider);


                    }

                    else if (i.nValue is ulong)
                    {

                        bytes = new byte[8];
                        BitConverter.GetBytes(reg[j++]).CopyTo(bytes, 0);
                        BitConverter.GetBytes(reg[j++]).CopyTo(bytes, 2);
                        BitConverter.GetBytes(reg[j++]).CopyTo(bytes, 4);
                        BitConverter.GetBytes(reg[j++]).CopyTo(bytes, 6);
                        i.nValue = BitConverter.ToUInt64(bytes, 0);
                        if (i.Value != null)
                            i.Value = BitConverter.ToUInt64(bytes, 0).ToString(i.strFormat, provider);


                    }

                    else if (i.nValue is long)
                    {

                        bytes = new byte[8];

                        BitConverter.GetBytes(reg[j++]).CopyTo(bytes, 0);
                        BitConverter.GetBytes(reg[j++]).CopyTo(bytes, 2);
                        BitConverter.GetBytes(reg[j++]).CopyTo(bytes, 4);
                        BitConverter.GetBytes(reg[j++]).CopyTo(bytes, 6);
                        i.nValue = BitConverter.ToInt64(bytes, 0);
                        if (i.Value != null)
                            i.Value = BitConverter.ToInt64(bytes, 0).ToString(i.strFormat, provider);


                    }

                    else if (i.nValue is float)
                    {

                        bytes = new byte[4];

                        BitConverter.GetBytes(reg[j++]).CopyTo(bytes, 0);
                        BitConverter.GetBytes(reg[j++]).CopyTo(bytes, 2);
                        i.nValue = BitConverter.ToSingle(bytes, 0);
                        if (i.Value != null)
                            i.Value = BitConverter.ToSingle(bytes, 0).ToString(i.strFormat, provider);
                    }
                    else if (i.nValue is BitArray || i.nValue is StructBits)
                    {
                        // A StructBits takes 2 bytes, or 4 bytes when bval is a uint. A BitArray
                        // takes Count/8 bytes, so 32 bits give 4 bytes, which is two words.
                        int n_bytes = 2;
                        if (i.nValue is StructBits)
                        {
                            StructBits myvar = (StructBits)i.nValue;
                            if (myvar.bval != null)
                            {
                                if (myvar.bval is uint) n_bytes += 2;

                            }
                        }
                        else n_bytes = ((BitArray)i.nValue).Count / 8;
                        bytes = new byte[n_bytes];
                        BitConverter.GetBytes(reg[j++]).CopyTo(bytes, 0);
                        // One word is read for each two bytes; a 2-byte bit field stays 16-bit.
                        for (int k = 2; k < bytes.Length; k += 2)
                            BitConverter.GetBytes(reg[j++]).CopyTo(bytes, k);
                        // This leaves 0 for a one-word field, which selects ToUInt16 below, and a
                        // larger number for a wider field, which selects ToUInt32. A 64-bit
                        // BitArray leaves 6, so its Value text shows only the first 32 bits.
                        n_bytes -= 2;

                        if (i.nValue is StructBits)
                        {
                            ((StructBits)i.nValue!).bval = (n_bytes == 0) ? (object)BitConverter.ToUInt16(bytes, 0) : BitConverter.ToUInt32(bytes, 0);
                        }
                        else i.nValue = new BitArray(bytes);

                        if (i.Value != null)
                            i.Value = (n_bytes == 0 ? BitConverter.ToUInt16(bytes, 0) : BitConverter.ToUInt32(bytes, 0)).ToString(i.strFormat!, provider);
                    }
                    else
                        return;

                }
                catch (Exception ex)
                {
                    throw (ex);
                }

            }

        }


        /// <summary>
        /// Folds a into crc with XOR, then runs eight steps. Each step shifts right by one bit and
        /// XORs the constant when the bit shifted out was 1. A caller chains the returned crc into
        /// the next call, starting from its own initial value.
        /// </summary>
        public UInt16 crc16_update(UInt16 crc, UInt16 a)
        {
            ushort i;
            crc ^= a;

            for (i = 0; i < 8; ++i)
            {
                if ((crc & 1) != 0)
                    crc = (ushort)((crc >> 1) ^ 0xA001);
                else
                    crc = (ushort)(crc >> 1);
            }

            return crc;
        }

    }

    /// <summary>
    /// Binds one serial Modbus master to one slave address and moves whole HldRegisters blocks
    /// through it.
    /// </summary>
    public class ComControl
    {
        /// <summary>
        /// With the parameterless constructor this stays 0 and ModbusMaster stays null, so reads
        /// and writes fail inside their try blocks and return null.
        /// </summary>
        public byte slaveID;
        public ModbusSerialMaster? ModbusMaster;

        public ComControl()
        {
            InitRegLists();
        }
        public ComControl(ModbusSerialMaster mbMaster, byte SlvAddress)
        {
            ModbusMaster = mbMaster;
            slaveID = SlvAddress;
            InitRegLists();
        }

        private void InitRegLists() 
        {
      
        }



        /// <summary>
        /// Returns the first block with the given name, or null if none has it.
        /// </summary>
        public HldRegisters? GetRegListbyName(string List, List<HldRegisters> ModbusMap)
        {
            return ModbusMap.Find(x => x.Name == List);
        }


        /// <summary>
        /// For an unknown name, Find gives null and the overload below returns null.
        /// </summary>
        public HldRegisters? RdModBus(string name, List<HldRegisters> ModbusMap)
        {
            return RdModBus(ModbusMap.Find(x => x.Name == name)!);
        }

        /// <summary>
        /// Reads as many words as mbReg already holds, so mbReg must be sized first, either by the
        /// list constructor or by ReadDeviceScheme. The reply then replaces mbReg and is decoded
        /// into the entries. Any failure in reading or decoding returns null, and mbReg may already
        /// hold the new reply by then.
        /// </summary>
        public HldRegisters? RdModBus(HldRegisters Reg)
        {
            if (Reg == null || Reg.mbReg  == null)
                return null;

            try
            {
                Reg.mbReg = ModbusMaster!.ReadHoldingRegisters(slaveID, Reg.StartAddr, (ushort)Reg.mbReg!.Length);
                Reg.SaveRegisters();
                return Reg;
            }
            catch
            {
                return null;
            }

        }


        public HldRegisters? WrModBus(string name, List<HldRegisters> ModbusMap)
        {
            return WrModBus(ModbusMap.Find(x => x.Name == name)!);
        }

        /// <summary>
        /// Packs the current values first, which replaces mbReg, and then writes all of its words
        /// starting at StartAddr. Any failure returns null.
        /// </summary>
        public HldRegisters? WrModBus(HldRegisters Reg)
        {
            if (Reg == null || Reg.mbReg == null)
                return null;
            try
            {
                Reg.LoadRegisters();
                ModbusMaster!.WriteMultipleRegisters(slaveID, Reg.StartAddr, Reg.mbReg);
                return Reg;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// nValue is declared as object, so the serializer must be told about the extra types that
        /// can appear there. Exceptions from opening or parsing the file are rethrown. The method
        /// returns false only when deserialization yields null.
        /// </summary>
        public bool ReadDeviceScheme(string fname, ref List<HldRegisters>? deviceScheme)
        {
            bool read = false;
            try
            {
                Type[] types = {
                typeof(StructBits),
                typeof(BitDescriptor),
                typeof(BitsDictionary),
                };

                XmlSerializer xs = new XmlSerializer(typeof(List<HldRegisters>), types);
                using (StreamReader stw = new StreamReader(fname))
                {
                    deviceScheme = (List<HldRegisters>)xs.Deserialize(stw);
                    stw.Close();
                }
                read = (deviceScheme != null);
                if (read)
                {
                    // The serializer may also fill the public mbReg property from the file, so
                    // each block gets a zeroed array of its counted size instead.
                    foreach (HldRegisters regs in deviceScheme)
                        regs.mbReg = new ushort[regs.GetNumberModbusReg()];


                }
            }
            catch(Exception ex)
            {
                throw (ex);
            }
            return read;
        }

        /// <summary>
        /// Uses the same extra types as ReadDeviceScheme so that files it writes can be read back.
        /// mbReg is a public property, so the serializer writes it out too.
        /// </summary>
        public bool WriteDeviceScheme(string fname, List<HldRegisters> deviceScheme)
        {
            bool read = false;
            try
            {
                Type[] types = {
                typeof(StructBits),
                typeof(BitDescriptor),
                typeof(BitsDictionary),
                };
                XmlSerializer xs = new XmlSerializer(typeof(List<HldRegisters>), types);
                using (StreamWriter stw = new StreamWriter(fname))
                {
                    xs.Serialize(stw, deviceScheme);
                    stw.Close();
                }
                read = true;
            }
            catch(Exception ex)
            {
                throw (ex);
            }
            // True once the file is written; a failure is thrown.
            return read;
        }
    }
}
