/*
 * Holds a slave's system configuration as one 32-bit config word and mirrors it into bindable
 * properties. Each bool property owns one bit: its setter clears that bit, sets it from the value
 * and raises change events for itself and for config. zLimit owns bits 24 to 31, and setting
 * config pushes every bit back out to the properties. userKey and deviceType keep raw bytes and
 * refresh their display strings. UIbuttConfirm and Utils hold helpers used by MainWindow: register
 * packing of floats and strings, hex parsing and button colouring on the UI thread.
 */
using System;
using System.Linq.Expressions;
using System.Text;
using System.Threading.Tasks;
using System.Net.Http;
using System.Web;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using System.Threading;
using System.ComponentModel;
using System.Runtime.CompilerServices;

using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;
using Newtonsoft.Json;
using System.Runtime.InteropServices;
using Renci.SshNet.Sftp.Responses;
using Microsoft.Win32.SafeHandles;
using System.Data;
using System.IO.Ports;
using System.Windows.Threading;
using Microsoft;
using Xceed.Wpf.Toolkit;
using System.Windows.Controls.Primitives;
using NLog;
using NLog.Config;
using NLog.Targets;
using System.Data.SqlTypes;
using QRCoder;

namespace multi_gw_control
{
    public class SysConfCB : INotifyPropertyChanged
    {
        /// <summary>
        /// The backing fields are public. Writing them directly skips both the config-word update
        /// and the change events, so state should be changed through the properties.
        /// </summary>
        public bool encrypt_lora_value;
        public bool encrypt_serial_value;
        public bool encrypt_485_value;
        public bool slave_enable_value;
        public bool enable_485_value;
        public bool enable_serial_value;
        public bool enable_lora_value;
        public bool enable_HV_value;
        public bool enable_DLog_value;
        public bool enable_charger_value;
        public bool ChipId_value;
        public bool firstCFG_value;
        public bool customMAC_value;
        public bool humidity_enable_value;
        public bool IRTC_enable_value;
        public bool Use_RMS_value;
        public bool KVadc_enable_value;

        /// <summary>
        /// Bits that no property owns (7 to 10 and 21 to 23) are left untouched in config_value by
        /// every setter.
        /// </summary>
        public uint dataLogInterval_value;
        public uint config_value;
        public string? userKeyStr_value;
        public string? deviceTypeStr_value;
        /// <summary>
        /// Allocated at the sizes the SYS read produces: 16 key bytes and 4 device-type bytes.
        /// </summary>
        public byte[]? userKey_value;
        public byte[]? deviceType_value;
        public byte zLimit_value;

        public event PropertyChangedEventHandler? PropertyChanged;

        public SysConfCB()
        {
            userKey_value = new byte[16];
            deviceType_value = new byte[4];
        }
        /// <summary>
        /// Copies the interval, the config word, whose setter restores the bits and zLimit, and the
        /// two byte arrays. The arrays are assigned by reference, so the copy and the original
        /// share them.
        /// </summary>
        public SysConfCB Copy()
        {
            SysConfCB copy = new SysConfCB();
            copy.dataLogInterval = this.dataLogInterval;
            copy.config = this.config;
            copy.userKey = this.userKey;
            copy.deviceType = this.deviceType;
            return copy;
        }
        /// <summary>
        /// Bit 16: with config 0x0000_0005, setting true gives 0x0001_0005 and setting false brings
        /// back 0x0000_0005, with the other bits unchanged.
        /// </summary>
        public bool customMAC
        {
            get => customMAC_value;
            set
            {
                customMAC_value = value;
                config_value &= 0xfffe_ffffu;
                config_value |=(uint)((value == true) ? 0x0001_0000u : 0);
                OnPropertyChanged("customMAC");
                OnPropertyChanged("config");
            }
        }
        /// <summary>
        /// Bit 17.
        /// </summary>
        public bool humidity_enable
        {
            get => humidity_enable_value;
            set
            {
                humidity_enable_value = value;
                config_value &= 0xfffd_ffffu;
                config_value |= (uint)((value == true) ? 0x0002_0000u : 0);
                OnPropertyChanged("humidity_enable");
                OnPropertyChanged("config");
            }
        }
        /// <summary>
        /// Bit 18.
        /// </summary>
        public bool IRTC_enable
        {
            get => IRTC_enable_value;
            set
            {
                IRTC_enable_value = value;
                config_value &= 0xfffb_ffffu;
                config_value |= (uint)((value == true) ? 0x0004_0000u : 0);
                OnPropertyChanged("IRTC_enable");
                OnPropertyChanged("config");
            }
        }
        /// <summary>
        /// Bit 19.
        /// </summary>
        public bool Use_RMS
        {
            get => Use_RMS_value;
            set
            {
                Use_RMS_value = value;
                config_value &= 0xfff7_ffffu;
                config_value |= (uint)((value == true) ? 0x0008_0000u : 0);
                OnPropertyChanged("Use_RMS");
                OnPropertyChanged("config");
            }
        }
        /// <summary>
        /// Bit 20, the highest flag bit below zLimit.
        /// </summary>
        public bool KVadc_enable
        {
            get => KVadc_enable_value;
            set
            {
                KVadc_enable_value = value;
                config_value &= 0xffef_ffffu;
                config_value |= (uint)((value == true) ? 0x0010_0000u : 0);
                OnPropertyChanged("KVadc_enable");
                OnPropertyChanged("config");
            }
        }
        /// <summary>
        /// Bit 15.
        /// </summary>
        public bool firstCFG
        {
            get => firstCFG_value;
            set
            {
                firstCFG_value = value;
                config_value &= 0xffff_7fffu;
                config_value |= (uint)((value == true) ? 0x0000_8000u : 0);
                OnPropertyChanged("firstCFG");
                OnPropertyChanged("config");
            }
        }
        /// <summary>
        /// Bit 14.
        /// </summary>
        public bool ChipId
        {
            get => ChipId_value;
            set
            {
                ChipId_value = value;
                config_value &= 0xffff_bfffu;
                config_value |= (uint)((value == true) ? 0x4000 : 0);
                OnPropertyChanged("ChipId");
                OnPropertyChanged("config");
            }
        }
        /// <summary>
        /// Bit 13.
        /// </summary>
        public bool encrypt_lora
        {
            get => encrypt_lora_value;
            set
            {
                encrypt_lora_value = value;
                config_value &= 0xffff_dfffu;
                config_value |= (uint)((value == true) ? 0x2000 : 0);
                OnPropertyChanged("encrypt_lora");
                OnPropertyChanged("config");
            }
        }
        /// <summary>
        /// Bit 11.
        /// </summary>
        public bool encrypt_485
        {
            get => encrypt_485_value;
            set
            {
                encrypt_485_value = value;
                config_value &= 0xffff_f7ffu;
                config_value |= (uint)((value == true) ? 0x0800 : 0);
                OnPropertyChanged("encrypt_485");
                OnPropertyChanged("config");
            }
        }
        /// <summary>
        /// Bit 12.
        /// </summary>
        public bool encrypt_serial
        {
            get => encrypt_serial_value;
            set
            {
                encrypt_serial_value = value;
                config_value &= 0xffff_efffu;
                config_value |= (uint)((value == true) ? 0x1000 : 0);
                OnPropertyChanged("encrypt_serial");
                OnPropertyChanged("config");
            }
        }
        /// <summary>
        /// Bit 4.
        /// </summary>
        public bool slave_enable
        {
            get => slave_enable_value;
            set
            {
                slave_enable_value = value;
                config_value &= 0xffff_ffefu;
                config_value |= (uint)((value == true) ? 0x0010 : 0);
                OnPropertyChanged("slave_enable");
                OnPropertyChanged("config");
            }
        }
        /// <summary>
        /// Bit 0.
        /// </summary>
        public bool enable_485
        {
            get => enable_485_value;
            set
            {
                enable_485_value = value;
                config_value &= 0xffff_fffeu;
                config_value |= (uint)((value == true) ? 1 : 0);
                OnPropertyChanged("enable_485");
                OnPropertyChanged("config");
            }
        }
        /// <summary>
        /// Bit 1; the ~2u mask clears the same single bit as the hex masks used by the other
        /// setters.
        /// </summary>
        public bool enable_serial
        {
            get => enable_serial_value;
            set
            {
                enable_serial_value = value;
                config_value &= ~2u;
                config_value |= (uint)((value == true) ? 2 : 0);
                OnPropertyChanged("enable_serial");
                OnPropertyChanged("config");
            }
        }
        /// <summary>
        /// Bit 2.
        /// </summary>
        public bool enable_lora
        {
            get => enable_lora_value;
            set
            {
                enable_lora_value = value;
                config_value &= 0xffff_fffbu;
                config_value |= (uint)((value == true) ? 4 : 0);
                OnPropertyChanged("enable_lora");
                OnPropertyChanged("config");
            }
        }
        /// <summary>
        /// Bit 3.
        /// </summary>
        public bool enable_HV
        {
            get => enable_HV_value;
            set
            {
                enable_HV_value = value;
                config_value &= 0xffff_fff7u;
                config_value |= (uint)((value == true) ? 8 : 0);
                OnPropertyChanged("enable_HV");
                OnPropertyChanged("config");
            }
        }
        /// <summary>
        /// Bit 5.
        /// </summary>
        public bool enable_DLog
        {
            get => enable_DLog_value;
            set
            {
                enable_DLog_value = value;
                config_value &= 0xffff_ffdfu;
                config_value |= (uint)((value == true) ? 0x0020 : 0);
                OnPropertyChanged("enable_DLog");
                OnPropertyChanged("config");
            }
        }
        /// <summary>
        /// Bit 6.
        /// </summary>
        public bool enable_charger
        {
            get => enable_charger_value;
            set
            {
                enable_charger_value = value;
                config_value &= 0xffff_ffbfu;
                config_value |= (uint)((value == true) ? 0x0040 : 0);
                OnPropertyChanged("enable_charger");
                OnPropertyChanged("config");
            }
        }
        /// <summary>
        /// Not part of the config word; the SYS write sends it as two registers, low word first.
        /// </summary>
        public uint dataLogInterval
        {
            get => dataLogInterval_value;
            set
            {
                dataLogInterval_value = value;
                OnPropertyChanged("dataLogInterval");
            }
        }
        /// <summary>
        /// Stored in bits 24 to 31 of config: zLimit 0x10 on config 0x0000_0005 gives 0x1000_0005.
        /// </summary>
        public byte zLimit
        {
            get => zLimit_value;
            set
            {
                zLimit_value = value;
                config_value &= 0x00ff_ffff;
                config_value |=(uint)value<<24;
                OnPropertyChanged("zLimit");
                OnPropertyChanged("config");
            }
        }
        /// <summary>
        /// A different value is stored, and each bit setter then runs from it, so every bool and
        /// zLimit matches the word. Those setters rewrite bits that are already set, so
        /// config_value stays the same. An equal value does nothing. Example: 0x0001_0005 sets
        /// enable_485, enable_lora and customMAC true, the other flags false and zLimit to 0.
        /// </summary>
        public uint config
        {
            get => config_value;
            set
            {
                if (config_value != value)
                {
                    config_value = value;
                    this.enable_485 = (config_value & 1) == 1;
                    this.enable_serial = (config_value & 2) == 2;
                    this.enable_lora = (config_value & 4) == 4;
                    this.enable_HV = (config_value & 8) == 8;
                    this.slave_enable = (config_value & 0x0010) == 0x0010;
                    this.enable_DLog = (config_value & 0x0020) == 0x0020;
                    this.enable_charger = (config_value & 0x0040) == 0x0040;
                    this.encrypt_485 = (config_value & 0x0800) == 0x0800;
                    this.encrypt_serial = (config_value & 0x1000) == 0x1000;
                    this.encrypt_lora = (config_value & 0x2000) == 0x2000;
                    this.ChipId = (config_value & 0x4000) == 0x4000;
                    this.firstCFG = (config_value & 0x8000) == 0x8000;
                    this.customMAC = (config_value & 0x0001_0000) == 0x0001_0000;
                    this.humidity_enable = (config_value & 0x0002_0000) == 0x0002_0000;
                    this.IRTC_enable = (config_value & 0x0004_0000) == 0x0004_0000;
                    this.Use_RMS = (config_value & 0x0008_0000) == 0x0008_0000;
                    this.KVadc_enable = (config_value & 0x0010_0000) == 0x0010_0000;
                    this.zLimit = (byte)((config_value & 0xff00_0000)>>24);
                    OnPropertyChanged("config");
                }
            }
        }
        public string userKeyStr
        {
            get => userKeyStr_value;
            set
            {
                userKeyStr_value = value;
                OnPropertyChanged("userKeyStr");
            }
        }
        /// <summary>
        /// Expects at least 16 bytes. userKeyStr shows them as hex from byte 15 down to byte 0, so
        /// byte 15 comes first. Only userKeyStr raises a change event, and the array is stored by
        /// reference.
        /// </summary>
        public byte[] userKey
        {
            get => userKey_value;
            set
            {
                userKey_value = value;
                this.userKeyStr = $"{value[15]:X2}{value[14]:X2}{value[13]:X2}{value[12]:X2}{value[11]:X2}{value[10]:X2}{value[9]:X2}{value[8]:X2}{value[7]:X2}{value[6]:X2}{value[5]:X2}{value[4]:X2}{value[3]:X2}{value[2]:X2}{value[1]:X2}{value[0]:X2}";
            }
        }
        public string deviceTypeStr
        {
            get => deviceTypeStr_value;
            set
            {
                deviceTypeStr_value = value;
                OnPropertyChanged("deviceTypeStr");
            }
        }
        /// <summary>
        /// Stores the array and decodes it to text with Encoding.Default for deviceTypeStr.
        /// </summary>
        public byte[] deviceType
        {
            get => deviceType_value;
            set
            {
                deviceType_value = value;
                this.deviceTypeStr = Encoding.Default.GetString(value);
            }
        }
        /// <summary>
        /// The handler is copied to a local first, so a subscriber leaving between the null check
        /// and the call cannot leave a null to invoke.
        /// </summary>
        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler? handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
    }

    public static class UIbuttConfirm
    {
        public delegate void MyFunction(UInt16[] resp);

        /// <summary>
        /// Turns the button orange, loops while gwStatus.lora_updating is 1, then sets it to 1 and
        /// loops until another thread changes it. A non-zero final value turns the button red. A
        /// final value of 0 together with a response calls func and turns the button green.
        /// </summary>
        public static void updateRead_buttConfirmation(Object obj, UInt16 addrUpdate, UInt16 addrRead, MyFunction func, ushort readLen, GWstatus gwStatus)
        {
            UInt16[] respond = null;
            UInt16[] write_data = new UInt16[1] { 0 };
            button2color((Button)obj, Brushes.Orange);

            while (gwStatus.lora_updating == 1)
            {
                Task.Delay(100);
            }
            gwStatus.lora_updating = 1;
            while (gwStatus.lora_updating == 1)
            {
                Task.Delay(100);
            }

            if (gwStatus.lora_updating != 0)
            {
                button2color((Button)obj, Brushes.Red);
            }
            else if (respond != null)
            {
                func(respond);
                button2color((Button)obj, Brushes.LightGreen);
            }
        }
        /// <summary>
        /// The same handshake for a write: red if lora_updating ends non-zero, green if it ends at
        /// 0, the code lora_updating_to_text shows as OK.
        /// </summary>
        public static void writeToSlv_buttConfirmation(Object obj, UInt16 addr, UInt16[] buff, GWstatus gwStatus)
        {
            button2color((Button)obj, Brushes.Orange);
            while (gwStatus.lora_updating == 1)
            {
                Task.Delay(100);
            }
            gwStatus.lora_updating = 1;
 
            while (gwStatus.lora_updating == 1)
            {
                Task.Delay(100);
            }
            if (gwStatus.lora_updating != 0)
            {
                button2color((Button)obj, Brushes.Red);
            }
            else button2color((Button)obj, Brushes.LightGreen);
        }

        /// <summary>
        /// Queues the colour change on the main window's Dispatcher, so it may be called from
        /// worker threads; a null button is ignored.
        /// </summary>
        public static void button2color(Button b, Brush color)
        {
            if (b != null)
            {
                MainWindow.main.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                new System.Threading.ThreadStart(() =>
                {
                    b.Background = color;
                }));
            }
        }
    }

    public static class Utils
    {
        /// <summary>
        /// Swaps the two bytes of every word in place: 0x1234 becomes 0x3412.
        /// </summary>
        public static void swap16Buff(ref UInt16[] buff)
        {
            for (int i = 0; i < buff.Length; i++)
            {
                buff[i] = (UInt16)(buff[i] >> 8 | (buff[i] & 0xff) << 8);
            }
        }

        /// <summary>
        /// Parses a hex string, with or without a 0x prefix, into bytes with the least significant
        /// byte first, leaving start_index zero bytes at the front. An odd digit count makes the
        /// leading digit a byte of its own. 0x1A2B gives {0x2B, 0x1A} with start_index 0 and {0x00,
        /// 0x2B, 0x1A} with start_index 1, and ABC gives {0xBC, 0x0A}. Null or empty input returns
        /// null.
        /// </summary>
        public static byte[] ConvertToByteArray(string value, int start_index)
        {
            byte[] bytes = null;
            int index = start_index;

            if (string.IsNullOrEmpty(value))
                bytes = null;
            else
            {
                var strLength = value.Length;
                int idx = value.StartsWith("0x", StringComparison.Ordinal) ? 2 : 0;

                var startLength = strLength - idx;
                bool isOddLengthString = false;
                if (startLength % 2 != 0)
                {
                    isOddLengthString = true;
                    startLength++;
                }

                // Digit pair k, counted from the left, lands at startLength / 2 + start_index - 1
                // - k, which reverses the byte order.
                bytes = new byte[(startLength / 2) + index];

                if (isOddLengthString)
                {
                    // The leading digit alone is the most significant byte.
                    bytes[((startLength / 2) + 2 * start_index - 1) - (index++)] = FromCharacterToByte(value[idx], idx, 0);
                    idx++;
                }

                for (int i = idx; i < value.Length; i += 2)
                {
                    byte msb = FromCharacterToByte(value[i], i, 4);
                    byte lsb = FromCharacterToByte(value[i + 1], i + 1);
                    bytes[((startLength / 2) + 2 * start_index - 1) - (index++)] = (byte)(msb | lsb);
                }
            }

            return bytes;
        }

        /// <summary>
        /// Maps one hex character to its value, shifted left by shift. 'a' to 'f' and 'A' to 'F'
        /// give 10 to 15, and digits give value - 0x30. Characters outside the accepted ranges
        /// throw InvalidOperationException naming the character and its index.
        /// </summary>
        private static byte FromCharacterToByte(char character, int index, int shift = 0)
        {
            byte value = (byte)character;

            if (0x40 < value && 0x47 > value || 0x60 < value && 0x67 > value)
            {
                if (0x40 == (0x40 & value))
                {
                    if (0x20 == (0x20 & value))
                        value = (byte)(((value + 10) - 0x61) << shift);
                    else
                        value = (byte)(((value + 10) - 0x41) << shift);
                }
            }
            else if (0x29 < value && 0x40 > value)
                value = (byte)((value - 0x30) << shift);
            else
                throw new InvalidOperationException(string.Format("Character '{0}' at index '{1}' is not valid alphanumeric character.", character, index));

            return value;
        }

        /// <summary>
        /// Packs characters two per register, the first character in the low byte, keeping only the
        /// low byte of each: abc gives {0x6261, 0x0063}. An odd last character sits alone in the
        /// low byte of the final register.
        /// </summary>
        public static ushort[] CharArrayToUshortArray(char[] chars)
        {
            ushort[] buffUI16 = new UInt16[chars.Length / 2 + chars.Length % 2];
            ushort[] tmp = new ushort[chars.Length];
            Buffer.BlockCopy(chars, 0, tmp, 0, tmp.Length * 2);

            int index;
            for (index = 0; index < tmp.Length-1; index += 2)
            {
                buffUI16[index/2] = (UInt16)((tmp[index + 1] << 8) | ((tmp[index]) & 0x00ff));
            }
            if (chars.Length%2 == 1)
            {
                buffUI16[index/2] = (UInt16)((tmp[index]) & 0x00ff);
            }
            return buffUI16;
        }
        /// <summary>
        /// Rebuilds a float from two registers, u1 the low word and u2 the high word, in
        /// BitConverter byte order. It is the inverse of floatToUshorts: on a little-endian
        /// machine, 0x0000 and 0x3F80 give 1.0f.
        /// </summary>
        public static float ushortsToFloat(ushort u1, ushort u2)
        {
            byte[] bytes = new byte[4];
            bytes[3] = (byte)(u2 >> 8);
            bytes[2] = (byte)(u2);
            bytes[1] = (byte)(u1 >> 8);
            bytes[0] = (byte)(u1);
            return BitConverter.ToSingle(bytes, 0);
        }
        /// <summary>
        /// Turns registers back into text, one char per byte in memory order. A newline is treated
        /// as an end marker, and the text is cut at the first NUL; with no NUL, IndexOf returns -1,
        /// Substring throws and the whole text is kept. The 200-byte buffer limits responses to 100
        /// registers.
        /// </summary>
        public static String UshortArrayToString(UInt16[] response)
        {
            var tmp = new byte[200];
            var buff = new char[200];
            char[] newLineF = new char[]{ '\n' };
            string newline_str = new string(newLineF);
            Buffer.BlockCopy(response, 0, tmp, 0, response.Length * 2);
            buff = new char[response.Length * 2];
            Array.Clear(buff, 0, buff.Length);
            Array.Copy(tmp, buff, response.Length * 2);
            string data = new string(buff);
            data = data.Replace(newline_str, "\0");

            string data_final;
            try
            {
                data_final = data.Substring(0, data.IndexOf('\0'));
            }
            catch
            {
                data_final = data;
            }
            return data_final;
        }
        /// <summary>
        /// Splits f into two registers, low word first, and advances index by 2: on a little-endian
        /// machine 1.0f gives 0x0000 then 0x3F80.
        /// </summary>
        public static void floatToUshorts(UInt16[] u, ref ushort index, float f)
        {
            byte[] bytes = BitConverter.GetBytes(f);
            u[index++] = (UInt16)(bytes[1] << 8 | (bytes[0]));
            u[index++] = (UInt16)(bytes[3] << 8 | (bytes[2]));
        }
        /// <summary>
        /// Text for the lora_updating status codes 0 to 4; any other code gives an empty string.
        /// </summary>
        internal static string lora_updating_to_text(ushort lora_updating)
        {
            return lora_updating switch
            {
                0 => "OK",
                1 => "waiting",
                2 => "timeout",
                3 => "Error checksum",
                4 => "Error Modbus",
                _ => "",
            };
        }
    }
}
