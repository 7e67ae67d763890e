/*
 * Defines the register map and the Modbus client operations used to talk to gateways and their
 * slave devices. ModbusOp sends its reads and writes through MB_read and MB_write. Those two
 * methods hold the shared mutex, call the modbusTcpClient in MBtcpClient and, on failure,
 * reconnect to ipAddr and retry once. Directory listing, file erase and path sending encode or
 * decode strings as register arrays around these calls at MBaddr addresses. Params only carries
 * argument sets, and the CRC helpers work on byte buffers apart from any transport.
 */
using Modbus.Device;
using Modbus.Serial;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace multi_gw_control
{
    /// <summary>
    /// Holds register addresses and command codes as compile-time constants. Several names share
    /// one value: REG_GW_CONSTANTS and REG_VERSION are both 0x1F00, CMD and SLV_CMD are both
    /// 0x4F00, and STADISTICS equals REG_GW_TIME_ZONE at 0x0600. Two such names therefore cannot be
    /// separate case labels in one switch.
    /// </summary>
    class MBaddr
    {

        public const ushort REG_RAW = 0x0000;
        public const ushort REG_GW_CFG = 0x0100;
        public const ushort REG_GW_IP_CFG = 0x0106;
        public const ushort REG_GW_CMD = 0x0200;
        public const ushort REG_GW_CONSTANTS = 0x1F00;
        public const ushort REG_GW_DATE_TIME = 0x0400;
        /// <summary>
        /// Written in decimal, unlike its neighbours: 1030 is 0x0406, six registers past
        /// REG_GW_DATE_TIME.
        /// </summary>
        public const ushort REG_GW_SNTP_ENABLED = 1030;
        public const ushort REG_GW_TIME_ZONE_PRESENT = 0x0500;
        public const ushort REG_GW_TIME_ZONE = 0x0600;
        public const ushort REG_GW_NTP_SERVER = 0x0700;
        public const ushort REG_GW_SLV_HOLDING = 0xE118;
        public const ushort SAVE_GW_CONFIG = 0x2000;
        public const ushort REG_LORA = 0x1200;
        public const ushort REG_VERSION = 0x1F00;
        public const ushort READ_ID = 0x4400;
        public const ushort COMM_CONF = 0x4100;
        public const ushort REG_CFG_DATE_TIME = 0x4500;
        public const ushort REG_CFG_COMMON = 0x4600;
        public const ushort REG_SD = 0x4700;
        public const ushort REG_LORA_PACKET_CFG = 0x4B00;
        public const ushort REG_CFG_SYS = 0x4C00;
        public const ushort REG_CFG_ANEM = 0x4D00;
        public const ushort CMD = 0x4F00;
        /// <summary>
        /// The CMD_ values fit in one byte, whereas the block addresses around them use the high
        /// byte.
        /// </summary>
        public const ushort CMD_SAVE_CONFIG_NVM = 0xF0;
        public const ushort CMD_ZERO = 0xE0;
        public const ushort CMD_ENCRYPT = 0xD0;
        public const ushort CMD_SYNC = 0xD1;
        public const ushort CMD_RESET = 0xE1;
        public const ushort CMD_CLEAR_LOG = 0xE3;
        public const ushort CMD_SET_MODE = 0xE4;
        public const ushort CMD_GO_POS = 0xE5;
        public const ushort CMD_GO_POS_IDX = 0xE6;
        public const ushort CMD_STOP = 0xE7;
        public const ushort CMD_RESET_ALARM = 0xE8;
        public const ushort SLV_LORA_RUN = 0x0200;
        public const ushort SLV_VERSION = 0x6000;
        public const ushort SLV_REG_CFG_ANALOGIN = 0x4200;
        public const ushort SLV_REG_CFG_ANALOGIN_TOP = 0x4600;
        public const ushort SLV_REG_CFG_HV = 0x4B00;
        public const ushort SLV_ID_MAC = 0x7000;
        public const ushort SLV_DATE_REQ = 0x7100;
        public const ushort SLV_DATA_REG = 0x7200;
        public const ushort SLV_LORA_CONFIG = 0x4300;
        public const ushort SLV_SYS_CONFIG = 0x4C00;
        public const ushort SLV_COMM_CONFIG = 0x7400;
        public const ushort SLV_LORA_KEY = 0x7500;
        public const ushort SLV_LORA_UPDATING = 0x7600;
        public const ushort SLV_REG_LORA = 0x7700;
        public const ushort SLV_REG_CFG_DATE_TIME = 0x7800;
        public const ushort SLV_REG_HOLDING = 0x0113;
        public const ushort SLV_REG_CFG_MUX_CHANNELS = 0x7A00;
        public const ushort SLV_UPDATE = 0x7F00;
        public const ushort SLV_UPDATE_CFG_LORA = 0x7F00;
        public const ushort SLV_UPDATE_COMM_CFG = 0x7F01;
        public const ushort SLV_UPDATE_LORA_KEY = 0x7F02;
        public const ushort SLV_UPDATE_REG_LORA = 0x7F03;
        public const ushort SLV_UPDATE_REG_CFG_DATE_TIME = 0x7F04;
        public const ushort SLV_UPDATE_REG_HOLDING = 0x7F05;
        public const ushort SLV_UPDATE_REG_CFG_MUX_CHANNELS = 0x7F06;
        public const ushort SLV_UPDATE_SYS_CFG = 0x7F07;
        public const ushort SLV_UPDATE_REG_CFG_ANALOG_IN = 0x7F42;
        public const ushort SLV_UPDATE_REG_CFG_ANALOG_IN_SLV = 0x7F4E;






        /// <summary>
        /// TRK_UPDATE and TRK_UPDATE_REG_HLD share 0x6F00, as SLV_UPDATE and SLV_UPDATE_CFG_LORA
        /// share 0x7F00.
        /// </summary>
        public const ushort TRK_UPDATE=0x6F00;
        public const ushort TRK_UPDATE_REG_HLD=0x6F00;
        public const ushort TRK_UPDATE_REG_LORA=0x6F02;
        public const ushort TRK_UPDATE_REG_WINDS=0x6F05;
        public const ushort TRK_UPDATE_REG_DOUT=0x6F06;
        public const ushort TRK_UPDATE_REG_DATALOG=0x6F10;
        public const ushort TRK_UPDATE_REG_LDATALOG=0x6F11;
        public const ushort TRK_UPDATE_REG_DL_NPENDREG=0x6F12;


        public const ushort TRK_UPDATE_REG_CFG_RAW=0x6F40;
        public const ushort TRK_UPDATE_REG_CFG_COM=0x6F41;
        public const ushort TRK_UPDATE_REG_CFG_TILTS=0x6F42;
        public const ushort TRK_UPDATE_REG_CFG_LORA=0x6F43;
        public const ushort TRK_UPDATE_REG_CFG_CHIPID =0x6F44;
        public const ushort TRK_UPDATE_REG_CFG_DATETIME =0x6F45;
        public const ushort TRK_UPDATE_REG_CFG_SUNPOS =0x6F46;
        public const ushort TRK_UPDATE_REG_CFG_TRACKER =0x6F47;
        public const ushort TRK_UPDATE_REG_CFG_DRIVER =0x6F48;
        public const ushort TRK_UPDATE_REG_CFG_CHARGER =0x6F49;
        public const ushort TRK_UPDATE_REG_CFG_DINPUTS =0x6F4A;
        public const ushort TRK_UPDATE_REG_CFGDOUTPUTS =0x6F4B;
        public const ushort TRK_UPDATE_REG_CFG_SYSCFG =0x6F4C;
        public const ushort TRK_UPDATE_REG_CFG_LOGNREGISTERS =0x6F4D;
        public const ushort TRK_UPDATE_REG_CFG_RDLOG =0x6F4E;

        public const ushort TRK_REG_HLD=0x8000;


        public const ushort TRK_REG_LORA=0x8200;

        public const ushort TRK_REG_WINDS=0x8500;

        public const ushort TRK_REG_DOUT=0x8600;

        public const ushort TRK_REG_DATALOG=0x9000;
        public const ushort TRK_REG_LDATALOG=0x9100;
        public const ushort TRK_REG_DL_NPENDREG=0x9200;


        public const ushort TRK_REG_CFG_RAW=0xC000;
        public const ushort TRK_REG_CFG_COM=0xC100;
        public const ushort TRK_REG_CFG_LORA=0xC200;
        public const ushort TRK_REG_CFG_TILTS=0xC300;
        public const ushort TRK_REG_CFG_CHIPID=0xC400;
        public const ushort TRK_REG_CFG_DATETIME=0xC500;
        public const ushort TRK_REG_CFG_SUNPOS=0xC600;
        public const ushort TRK_REG_CFG_TRACKER=0xC700;
        public const ushort TRK_REG_CFG_DRIVER=0xC800;
        public const ushort TRK_REG_CFG_CHARGER=0xC900;
        public const ushort TRK_REG_CFG_DINPUTS=0xCA00;
        public const ushort TRK_REG_CFGDOUTPUTS=0xCB00;
        public const ushort TRK_REG_CFG_SYSCFG=0xCC00;
        public const ushort TRK_REG_CFG_LOGNREGISTERS=0xCD00;
        public const ushort TRK_REG_CFG_RDLOG=0xCE00;

        public const ushort TRK_REG_COMMAND =0xCF00;
        
        //FLASH ADDR
        public const ushort SLV_CMD = 0x4F00;
        /// <summary>
        /// Send_readDir, SendEraseFile and MB_sendPathAndFileName use OPEN_LOG_DIR through
        /// OPEN_STDS_DIR, READ_DIR, ERASE_FILE and SEND_PATH_FILE from this group.
        /// </summary>
        public const ushort SEND_PATH_FILE = 0x2100;
        public const ushort OPEN_FILE = 0x2200;
        public const ushort READ_FILE_BLOCK = 0x2300;
        public const ushort CLOSE_FILE = 0x2400;
        public const ushort ERASE_FILE = 0x2500;
        public const ushort OPEN_LOG_DIR = 0x2600;
        public const ushort OPEN_DATA_DIR = 0x2700;
        public const ushort READ_DIR = 0x2800;
        public const ushort OPEN_CBTB_DIR = 0x2900;
        public const ushort OPEN_STDS_DIR = 0x2A00;
        public const ushort OPEN_FILE_TO_WRITE = 0x2B00;
        public const ushort WRITE_FILE_BLOCK = 0x2C00;
        public const ushort CLOSE_FILE_TO_WRITE = 0x2D00;
        public const ushort N_ITEMS_CB_TABLE = 0x5000;
        public const ushort READ_ITEM_CB_TABLE = 0x5100;
        public const ushort WRITE_CB_TABLE_BEGIN = 0x5200;
        public const ushort WRITE_CB_TABLE_ITEM = 0x5300;
        public const ushort WRITE_CB_TABLE_FINISH = 0x5400;
        public const ushort WRITE_CB_TABLE_KEY = 0x5500;
        public const ushort WRITE_CB_TABLE_LORA_CFG = 0x5600;
        public const ushort CB_TABLE_MODIFIED = 0x5700;
        public const ushort CBCONF_TABLE_MODIFIED = 0x5800;
        public const ushort N_ITEMS_CBCONF_TABLE = 0x5900;
        public const ushort READ_ITEM_CBCONF_TABLE = 0x5A00;
        public const ushort CBCONF_BEGIN_TO_CONFIGURE = 0x5B00;
        public const ushort CBCONF_BEGIN_TO_GET_KEYS = 0x5C00;
        public const ushort CBCONF_BEGIN_TO_UPDATE = 0x5D00;
        public const ushort CBCONF_BEGIN_TO_SEND_CMD = 0x5E00;
        public const ushort CBCONF_BEGIN_TO_SEND_DATETIME = 0x5F00;
        public const ushort N_ITEMS_SCANLORA_TABLE = 0x6000;
        public const ushort READ_ITEM_SCANLORA_TABLE = 0x6100;
        public const ushort SCANLORA_BEGIN = 0x6200;
        public const ushort SCANLORA_TABLE_MODIFIED = 0x6300;
        public const ushort SCAN_LORA_IDX = 0x6400;
        public const ushort GW_STATUS = 0x6500;
        public const ushort GW_DATA_TO_FE = 0x6600;
        public const ushort LORA_UPDATING = 0x0300;
        public const ushort STADISTICS = 0x600;
    }
    /// <summary>
    /// Carries one argument set for an operation. Each constructor fills only its own subset, so
    /// the fields it skips stay null or zero; for example, the TextWriter-only constructor leaves
    /// path null and ModbusAddrToRead at 0.
    /// </summary>
    class Params
    {
        public uint start_t, end_t;
        public TextWriter tw;
        public TextReader tr;
        public uint fileSize;
        public string path, filename, filenameGW;
        public ushort ModbusAddrToRead;
        public IList fileList;
        public string strDir;
        public byte slaveId;
        public List<byte> slaveIds;
        public byte[] mac;

        public Params(ushort MB_toRead, IList list, string Dir, string pth, byte[] mac, byte slaveId)
        {
            ModbusAddrToRead = MB_toRead;
            fileList = list;
            strDir = Dir;
            path = pth;
            this.mac = mac;
            this.slaveId = slaveId;
        }

        /// <summary>
        /// Differs from the constructor above only in storing a list in slaveIds instead of a
        /// single slaveId; whichever is not given stays null or 0.
        /// </summary>
        public Params(ushort MB_toRead, IList list, string Dir, string pth, byte[] mac, List<byte> slaveId)
        {
            ModbusAddrToRead = MB_toRead;
            fileList = list;
            strDir = Dir;
            path = pth;
            this.mac = mac;
            this.slaveIds = slaveId;
        }
        /// <summary>
        /// Same as the next constructor plus a reader; both set filename and filenameGW but leave
        /// fileList and slaveIds null.
        /// </summary>
        public Params(TextReader t, ushort MB_toRead, string filename, string filenameGW, string Dir, string pth, byte[] mac, byte slaveId)
        {
            ModbusAddrToRead = MB_toRead;
            this.filename = filename;
            this.filenameGW = filenameGW;
            strDir = Dir;
            path = pth;
            this.mac = mac;
            this.slaveId = slaveId;
            tr = t;
        }
        public Params(ushort MB_toRead, string filename, string filenameGW, string Dir, string pth, byte[] mac, byte slaveId)
        {
            ModbusAddrToRead = MB_toRead;
            this.filename = filename;
            this.filenameGW = filenameGW;
            strDir = Dir;
            path = pth;
            this.mac = mac;
            this.slaveId = slaveId;
        }
        /// <summary>
        /// The two time-range constructors set no mac or slaveId, so slaveId stays 0 and mac stays
        /// null.
        /// </summary>
        public Params(uint s_t, uint e_t, TextWriter t, uint fSize, string pth, ushort MB_toRead)
        {
            start_t = s_t;
            end_t = e_t;
            tw = t;
            fileSize = fSize;
            path = pth;
            ModbusAddrToRead = MB_toRead;
        }

        public Params(uint s_t, uint e_t, TextReader t, uint fSize, string pth, ushort MB_toRead)
        {
            start_t = s_t;
            end_t = e_t;
            tr = t;
            fileSize = fSize;
            path = pth;
            ModbusAddrToRead = MB_toRead;
        }

        public Params(TextWriter t)
        {
            tw = t;
        }
    }
    /// <summary>
    /// Holds one gateway's address, the TCP client used by MB_read and MB_write, and the mutex that
    /// serialises them. MBtcpClient is a public field that neither constructor sets, so it must be
    /// assigned before MB_read or MB_write is called.
    /// </summary>
    public class ModbusOp
    {
        /// <summary>
        /// P_CRC16 is the bit-reversed form of the Modbus RTU polynomial, which suits the
        /// right-shifting loop in crc16_update.
        /// </summary>
        private static UInt16 P_CRC16 = 0xA001;
        private static UInt16 INIT_CRC16 = 0xFFFF;
        ModbusSerialMaster master;
        public BackgroundWorker ReadFilesFromListWorker;
        public modbusTcpClient MBtcpClient;
        string ipAddr;
        public byte[] key = new byte[16];
        /// <summary>
        /// One mutex per instance; MB_read and MB_write hold it for the whole exchange, including
        /// the reconnect and retry, so threads sharing an instance do not interleave frames on the
        /// socket. A Mutex must be released by the thread that acquired it, which holds here
        /// because each method releases before it returns.
        /// </summary>
        public Mutex mut = new Mutex();

        public ModbusOp(string ip)
        {
            this.ipAddr = ip;
        }
        /// <summary>
        /// Builds an RTU master over the serial port with 1000 ms read and write timeouts and three
        /// retries 250 ms apart; a null port leaves master null.
        /// </summary>
        public ModbusOp(SerialPort port)
        {

            if (port != null)
            {
                SerialPortAdapter serialPortAdapter = new SerialPortAdapter(port);
                master = ModbusSerialMaster.CreateRtu(serialPortAdapter);
                master.Transport.WriteTimeout = 1000;
                master.Transport.ReadTimeout = 1000;
                master.Transport.WaitToRetryMilliseconds = 250;
                master.Transport.Retries = 3;
            }

        }

        /// <summary>
        /// Copies the registers' raw memory bytes, so each ushort contributes its bytes in the
        /// machine's byte order, then decodes UTF-8 and drops NUL characters. On a little-endian
        /// machine {0x4241, 0x0043} gives bytes 41 42 43 00 and the string "ABC". A null array
        /// gives null rather than an empty string.
        /// </summary>
        private string ushortArrayToString(ushort[] v)
        {

            string file = null;
            if (v != null)
            {
                Byte[] bytes = new Byte[v.Length * 2];

                Buffer.BlockCopy(v, 0, bytes, 0, v.Length * 2);
                file = Encoding.UTF8.GetString(bytes);
                file = file.Replace("\0", "");

            }

            return file;
        }

   


        /// <summary>
        /// Lists a device directory. The open read for the chosen name returns the first entry, and
        /// each READ_DIR read returns the next; six registers leave room for 12 bytes of name. Only
        /// the four names tested below are accepted, and any other returns null.
        /// </summary>
        public List<string> Send_readDir(string dir)
        {

            List<string> file_names = new List<string>();
            ushort[] v = null;
            if (dir == "LOGS/") v = MB_read(MBaddr.OPEN_LOG_DIR, 6, false, null, 0);
            else if (dir == "DATA/") v = MB_read(MBaddr.OPEN_DATA_DIR, 6, false, null, 0);
            else if (dir == "CBTB/") v = MB_read(MBaddr.OPEN_CBTB_DIR, 6, false, null, 0);
            else if (dir == "STDS/") v = MB_read(MBaddr.OPEN_STDS_DIR, 6, false, null, 0);
            else return null;

            string file = ushortArrayToString(v);

            // Stops when a read fails (null) or when either of the first two bytes is zero, so an
            // empty reply ends the list and a one-byte name is never added. Entries read before a
            // failure are still returned.
            while ((file != null) && (v[0] >> 8 != 0) && ((v[0] & 0x00FF) != 0))
            {
                file_names.Add(file);
                v = MB_read(MBaddr.READ_DIR, 6, false, null, 0);
                file = ushortArrayToString(v);

            }

            // Sort uses the default string comparer, so the order follows the current culture
            // rather than the order the device sent.
            file_names.Sort();


            return file_names;

        }
        /// <summary>
        /// Returns false when the write fails; the error string from MB_write is dropped here.
        /// </summary>
        public bool SendEraseFile(string file)
        {

            // Sizing to byteCount/2+1 registers always leaves at least one zero byte after the
            // name. For example, 3 bytes get 2 registers (4 bytes, one zero), and 6 bytes get 4
            // registers (8 bytes, two zeros).
            ushort[] Buff = new ushort[(Encoding.UTF8.GetByteCount(file) / 2 + 1)];
            byte[] aux = Encoding.UTF8.GetBytes(file);
            // The copy length is the UTF-8 byte count, so a multi-byte character is sent whole.
            Buffer.BlockCopy(aux, 0, Buff, 0, aux.Length);

            return MB_write(MBaddr.ERASE_FILE, Buff, false, null, 0) == null;


        }

        /// <summary>
        /// Returns an open writer that the caller must dispose; the path and name are joined with a
        /// backslash.
        /// </summary>
        public TextWriter CreateLocalFileToWrite(string path, string fileName)
        {
            string filePathAndName = path + "\\" + fileName;

            // Creating the directory first keeps StreamWriter from failing on a missing folder;
            // CreateDirectory also builds any missing parent folders.
            if (!Directory.Exists(path)) Directory.CreateDirectory(path);



            TextWriter tw;
            // StreamWriter given only a path overwrites an existing file rather than appending to
            // it.
            if (!File.Exists(filePathAndName))
            {
                tw = new StreamWriter(filePathAndName);
            }
            else
            {
                tw = new StreamWriter(filePathAndName);
            }
            return tw;
        }

        /// <summary>
        /// dir and file are joined with no separator, so dir must already end with one, as the
        /// "LOGS/" style names in Send_readDir do. The path is padded as in SendEraseFile and
        /// written to SEND_PATH_FILE. The result is null on success, or the MB_write error prefixed
        /// with this method's name.
        /// </summary>
        public string MB_sendPathAndFileName(string dir, string file, byte[] mac, byte slaveId)
        {
            string path = dir + file;
            byte[] aux;
            string excep;
            ushort[] Buff = new ushort[(Encoding.UTF8.GetByteCount(path) / 2 + 1)];
            aux = Encoding.UTF8.GetBytes(path);
            Buffer.BlockCopy(aux, 0, Buff, 0, aux.Length);
            excep = MB_write(MBaddr.SEND_PATH_FILE, Buff, false, mac, slaveId);
            if (excep != null) excep = "MB_sendPathAndFileName->" + excep;
            return excep;
        }

        /// <summary>
        /// Returns the registers, or null on any failure, so callers test for null rather than
        /// catch. A read that fails for any reason other than Modbus exception code 4 gets one
        /// reconnect to ipAddr and one retry inside the same lock.
        /// </summary>
        public ushort[] MB_read(ushort addr, ushort n_regs, bool encrypt = false, byte[] mac = null, byte slaveId = 1)
        {

            ushort[] rcv_buff = null;
            try
            {

                mut.WaitOne();
                rcv_buff = MBtcpClient.read(addr, n_regs, slaveId);

            }
            catch (Exception e)
            {

                // Exception code 0x04 arrives as a reply from the device, so the link is up and a
                // reconnect would not help; the lock is released and null is returned at once.
                if (e is Modbus.SlaveException)
                {
                    if (((Modbus.SlaveException)e).SlaveExceptionCode == 0x04)
                    {
                        mut.ReleaseMutex();


                        return null;
                    }
                }

                try
                {
                    // connect closes the old socket, opens a new one and throws if it cannot
                    // connect within 5 seconds; that throw, like a second read failure, lands in
                    // the inner catch.
                    MBtcpClient.connect(ipAddr);
                    rcv_buff = MBtcpClient.read(addr, n_regs, slaveId);

                }
                catch (Exception)
                {

                    // Every exit releases the mutex exactly once: the returns inside the catch
                    // blocks release before leaving, so the final release is reached only on
                    // success.
                    mut.ReleaseMutex();
                    return null;
                }

            }
            mut.ReleaseMutex();
            return rcv_buff;
        }

        /// <summary>
        /// Swaps the two bytes, so 0x1234 becomes 0x3412.
        /// </summary>
        public static UInt16 ReverseBytes(UInt16 value)
        {
            return (UInt16)((value & 0xFFU) << 8 | (value & 0xFF00U) >> 8);
        }
        /// <summary>
        /// Returns null on success or an error string. Unlike MB_read, any first failure, including
        /// a device exception, leads to a reconnect and a second write of the same registers.
        /// </summary>
        public string MB_write(ushort addr, ushort[] buff, bool encrypt = false, byte[] mac = null, byte slaveId = 1)
        {

            string exceptionStr = null;

            try
            {
                mut.WaitOne();
                MBtcpClient.write(addr, buff, slaveId);

            }
            catch (Exception)
            {

                try
                {
                    MBtcpClient.connect(ipAddr);
                    MBtcpClient.write(addr, buff, slaveId);

                }
                catch (Exception ex)
                {

                    mut.ReleaseMutex();
                    // The message names the gateway address, start address and register count
                    // along with the exception text.
                    exceptionStr = " " + ipAddr + " : Error Modbus WRITE. " +
                    "Addr: " + addr + ", n_regs: " + buff.Length + ", buff: " + buff + ", MBtcpClient: " + MBtcpClient + ". exc: " + ex.Message;
                    return exceptionStr;
                }

            }
            mut.ReleaseMutex();
            return exceptionStr;
        }
        /// <summary>
        /// Folds one byte into the running CRC one bit per pass, least significant bit first; the
        /// low bit decides whether the shifted value is XORed with P_CRC16. For crc 0xFFFF and byte
        /// 0x01, the XOR gives 0xFFFE. The first pass shifts it to 0x7FFF, and the second gives
        /// 0x3FFF ^ 0xA001 = 0x9FFE.
        /// </summary>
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
        /// Starts from 0xFFFF and folds in the first length bytes of data. A length of 0 returns
        /// 0xFFFF, and a length past the array's end throws IndexOutOfRangeException.
        /// </summary>
        public UInt16 CRC16(byte[] data, UInt16 length)
        {
            UInt32 i;
            UInt16 crc = INIT_CRC16;

            for (i = 0; i < length; ++i)
            {
                crc = crc16_update(crc, data[i]);
            }

            return crc;
        }

    }

}
