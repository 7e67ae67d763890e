/*
 * Holds one device's identity, radio settings, readings and key as bindable state, with public
 * "_value" auto-properties for storage and same-named wrappers without the suffix that store and
 * then raise PropertyChanged. updateFromBytes decodes a ushort register array into id, channel
 * count, a two-character template, a dotted MAC string and the LoraConf fields.
 * updateHoldingFromBytes decodes a second array into date, State, Volt, Temp and ch1 to ch32, but
 * only once template equals "S2", so updateFromBytes, or a direct template set, must run first.
 * Setting key also rewrites keyStr as a byte-reversed hex string.
 */
using System;
using System.ComponentModel;

using System.Windows.Media;

namespace multi_gw_control
{
    [Serializable()]
    public class CBitem : INotifyPropertyChanged
    {
        /// <summary>
        /// Raises PropertyChanged with the wrapper name it is given, and does nothing when no
        /// handler is attached. The "_value" properties never call it, so a binding must target the
        /// wrapper name, such as "ch1" and not "ch1_value", to see updates.
        /// </summary>
        private void OnPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Public storage for the id wrapper. The same holds for every "_value" auto-property here:
        /// writing one directly changes the value without raising any notification.
        /// </summary>
        public int id_value { get; set; }
        public int chann_count_value { get; set; }
        public String template_value { get; set; }
        public String mac_value { get; set; }
        /// <summary>
        /// Has no access modifier, so it is private and can only be read or written through keyStr.
        /// </summary>
        String keyStr_value { get; set; }
        public String date_value { get; set; }
        public int checksum_value { get; set; }
        public String version_value { get; set; }
        public String pcbRev_value { get; set; }
        public String timeStamp_value { get; set; }
        public double lat_value { get; set; }
        public double lon_value { get; set; }
        public int pktSNR_value { get; set; }
        public int pktRSSI_value { get; set; }
        public int RSSI_value { get; set; }
        public int pktStrength_value { get; set; }
        /// <summary>
        /// Private like keyStr_value, so SLVledColor is the only way to reach this brush.
        /// </summary>
        SolidColorBrush SLVledColor_value { get; set; }
        public UInt16 State_value { get; set; }
        public Int16 Volt_value { get; set; }
        /// <summary>
        /// Temp and ch1 to ch32 are decimals because updateHoldingFromBytes stores raw register
        /// counts divided by 10, keeping one exact decimal place.
        /// </summary>
        public Decimal Temp_value { get; set; }
        public Decimal ch1_value { get; set; }
        public Decimal ch2_value { get; set; }
        public Decimal ch3_value { get; set; }
        public Decimal ch4_value { get; set; }
        public Decimal ch5_value { get; set; }
        public Decimal ch6_value { get; set; }
        public Decimal ch7_value { get; set; }
        public Decimal ch8_value { get; set; }
        public Decimal ch9_value { get; set; }
        public Decimal ch10_value { get; set; }
        public Decimal ch11_value { get; set; }
        public Decimal ch12_value { get; set; }
        public Decimal ch13_value { get; set; }
        public Decimal ch14_value { get; set; }
        public Decimal ch15_value { get; set; }
        public Decimal ch16_value { get; set; }
        public Decimal ch17_value { get; set; }
        public Decimal ch18_value { get; set; }
        public Decimal ch19_value { get; set; }
        public Decimal ch20_value { get; set; }
        public Decimal ch21_value { get; set; }
        public Decimal ch22_value { get; set; }
        public Decimal ch23_value { get; set; }
        public Decimal ch24_value { get; set; }
        public Decimal ch25_value { get; set; }
        public Decimal ch26_value { get; set; }
        public Decimal ch27_value { get; set; }
        public Decimal ch28_value { get; set; }
        public Decimal ch29_value { get; set; }
        public Decimal ch30_value { get; set; }
        public Decimal ch31_value { get; set; }
        public Decimal ch32_value { get; set; }
        public Boolean Configured_value { get; set; }
        public Boolean Updated_value { get; set; }
        public Boolean Cmd_ok_value { get; set; }
        public Boolean DateTime_ok_value { get; set; }
        //encriptation key
        byte[] key_value { get; set; }

        public double analogIn_K_value { get; set; }
        public double analogIn_offset_value { get; set; }
        public double analogIn_nMean_value { get; set; }
        public double HV_K_value { get; set; }
        public double HV_offset_value { get; set; }
        public double HV_threshold_value { get; set; }



        /// <summary>
        /// The wrapper below raises "loConf" only when the whole object is replaced.
        /// updateFromBytes edits the members of the existing object, which raises nothing from this
        /// class.
        /// </summary>
        public LoraConf loConf_value { get; set; }
        public LoraConf loConf
        {
            get { return loConf_value; }
            set
            {
                loConf_value = value;
                OnPropertyChanged("loConf");
            }
        }
        //System settings configuration
        public SysConfCB sysConf_value { get; set; }
        public SysConfCB sysConf
        {
            get { return sysConf_value; }
            set
            {
                sysConf_value = value;
                OnPropertyChanged("sysConf");
            }
        }
        /// <summary>
        /// Every constructor except the one taking a date allocates this as a two-element array
        /// holding two fresh CommSett objects. Replacing an element inside the array raises no
        /// "commConf" notification.
        /// </summary>
        public CommSett[] commConf_value { get; set; }
        public CommSett[] commConf
        {
            get { return commConf_value; }
            set
            {
                commConf_value = value;
                OnPropertyChanged("commConf");
            }
        }




        /// <summary>
        /// Written by updateFromBytes from val[1].
        /// </summary>
        public int id
        {
            get { return id_value; }
            set
            {
                id_value = value;
                OnPropertyChanged("id");
            }
        }
        public int chann_count
        {
            get { return chann_count_value; }
            set
            {
                chann_count_value = value;
                OnPropertyChanged("chann_count");
            }
        }
        /// <summary>
        /// updateHoldingFromBytes compares this against "S2" and decodes nothing for any other
        /// value, including null.
        /// </summary>
        public String template
        {
            get { return template_value; }
            set
            {
                template_value = value;
                OnPropertyChanged("template");
            }
        }

        public int checksum
        {
            get { return checksum_value; }
            set
            {
                checksum_value = value;
                OnPropertyChanged("checksum");
            }
        }
        public String version
        {
            get { return version_value; }
            set
            {
                version_value = value;
                OnPropertyChanged("version");
            }
        }
        public String pcbRev
        {
            get { return pcbRev_value; }
            set
            {
                pcbRev_value = value;
                OnPropertyChanged("pcbRev");
            }
        }
        public String timeStamp
        {
            get { return timeStamp_value; }
            set
            {
                timeStamp_value = value;
                OnPropertyChanged("timeStamp");
            }
        }
        public String mac
        {
            get { return mac_value; }
            set
            {
                mac_value = value;
                OnPropertyChanged("mac");
            }
        }
        public String date
        {
            get { return date_value; }
            set
            {
                date_value = value;
                OnPropertyChanged("date");
            }
        }

        /// <summary>
        /// Also written by the key setter. Setting keyStr directly changes only the text and leaves
        /// key unchanged.
        /// </summary>
        public String keyStr
        {
            get { return keyStr_value; }
            set
            {
                keyStr_value = value;
                OnPropertyChanged("keyStr");
            }
        }

        /// <summary>
        /// Never assigned in this class.
        /// </summary>
        public SolidColorBrush SLVledColor
        {
            get { return SLVledColor_value; }
            set
            {
                SLVledColor_value = value;
                OnPropertyChanged("SLVledColor");
            }
        }
        
        public double lat
        {
            get { return lat_value; }
            set
            {
                lat_value = value;
                OnPropertyChanged("lat");
            }
        }
        public double lon
        {
            get { return lon_value; }
            set
            {
                lon_value = value;
                OnPropertyChanged("lon");
            }
        }
        public double analogIn_K
        {
            get { return analogIn_K_value; }
            set
            {
                analogIn_K_value = value;
                OnPropertyChanged("analogIn_K");
            }
        }
        public double analogIn_offset
        {
            get { return analogIn_offset_value; }
            set
            {
                analogIn_offset_value = value;
                OnPropertyChanged("analogIn_offset");
            }
        }
        public double analogIn_nMean
        {
            get { return analogIn_nMean_value; }
            set
            {
                analogIn_nMean_value = value;
                OnPropertyChanged("analogIn_nMean");
            }
        }
        public double HV_K
        {
            get { return HV_K_value; }
            set
            {
                HV_K_value = value;
                OnPropertyChanged("HV_K");
            }
        }
        public double HV_offset
        {
            get { return HV_offset_value; }
            set
            {
                HV_offset_value = value;
                OnPropertyChanged("HV_offset");
            }
        }
        public double HV_threshold
        {
            get { return HV_threshold_value; }
            set
            {
                HV_threshold_value = value;
                OnPropertyChanged("HV_threshold");
            }
        }
        /// <summary>
        /// pktSNR, pktRSSI, RSSI and pktStrength are not filled by either decode method here, so
        /// they change only when set from outside the class.
        /// </summary>
        public int pktSNR
        {
            get { return pktSNR_value; }
            set
            {
                pktSNR_value = value;
                OnPropertyChanged("pktSNR");
            }
        }
        public int pktRSSI
        {
            get { return pktRSSI_value; }
            set
            {
                pktRSSI_value = value;
                OnPropertyChanged("pktRSSI");
            }
        }
        public int RSSI
        {
            get { return RSSI_value; }
            set
            {
                RSSI_value = value;
                OnPropertyChanged("RSSI");
            }
        }
        public int pktStrength
        {
            get { return pktStrength_value; }
            set
            {
                pktStrength_value = value;
                OnPropertyChanged("pktStrength");
            }
        }
        public UInt16 State
        {
            get { return State_value; }
            set
            {
                State_value = value;
                OnPropertyChanged("State");
            }
        }
        public Int16 Volt
        {
            get { return Volt_value; }
            set
            {
                Volt_value = value;
                OnPropertyChanged("Volt");
            }
        }
        public Decimal Temp
        {
            get { return Temp_value; }
            set
            {
                Temp_value = value;
                OnPropertyChanged("Temp");
            }
        }
        public Decimal ch1
        {
            get { return ch1_value; }
            set
            {
                ch1_value = value;
                OnPropertyChanged("ch1");
            }
        }
        public Decimal ch2
        {
            get { return ch2_value; }
            set
            {
                ch2_value = value;
                OnPropertyChanged("ch2");
            }
        }
        public Decimal ch3
        {
            get { return ch3_value; }
            set
            {
                ch3_value = value;
                OnPropertyChanged("ch3");
            }
        }
        public Decimal ch4
        {
            get { return ch4_value; }
            set
            {
                ch4_value = value;
                OnPropertyChanged("ch4");
            }
        }
        public Decimal ch5
        {
            get { return ch5_value; }
            set
            {
                ch5_value = value;
                OnPropertyChanged("ch5");
            }
        }
        public Decimal ch6
        {
            get { return ch6_value; }
            set
            {
                ch6_value = value;
                OnPropertyChanged("ch6");
            }
        }
        public Decimal ch7
        {
            get { return ch7_value; }
            set
            {
                ch7_value = value;
                OnPropertyChanged("ch7");
            }
        }
        public Decimal ch8
        {
            get { return ch8_value; }
            set
            {
                ch8_value = value;
                OnPropertyChanged("ch8");
            }
        }
        public Decimal ch9
        {
            get { return ch9_value; }
            set
            {
                ch9_value = value;
                OnPropertyChanged("ch9");
            }
        }
        public Decimal ch10
        {
            get { return ch10_value; }
            set
            {
                ch10_value = value;
                OnPropertyChanged("ch10");
            }
        }
        public Decimal ch11
        {
            get { return ch11_value; }
            set
            {
                ch11_value = value;
                OnPropertyChanged("ch11");
            }
        }
        public Decimal ch12
        {
            get { return ch12_value; }
            set
            {
                ch12_value = value;
                OnPropertyChanged("ch12");
            }
        }
        public Decimal ch13
        {
            get { return ch13_value; }
            set
            {
                ch13_value = value;
                OnPropertyChanged("ch13");
            }
        }
        public Decimal ch14
        {
            get { return ch14_value; }
            set
            {
                ch14_value = value;
                OnPropertyChanged("ch14");
            }
        }
        public Decimal ch15
        {
            get { return ch15_value; }
            set
            {
                ch15_value = value;
                OnPropertyChanged("ch15");
            }
        }
        public Decimal ch16
        {
            get { return ch16_value; }
            set
            {
                ch16_value = value;
                OnPropertyChanged("ch16");
            }
        }
        public Decimal ch17
        {
            get { return ch17_value; }
            set
            {
                ch17_value = value;
                OnPropertyChanged("ch17");
            }
        }
        public Decimal ch18
        {
            get { return ch18_value; }
            set
            {
                ch18_value = value;
                OnPropertyChanged("ch18");
            }
        }
        public Decimal ch19
        {
            get { return ch19_value; }
            set
            {
                ch19_value = value;
                OnPropertyChanged("ch19");
            }
        }
        public Decimal ch20
        {
            get { return ch20_value; }
            set
            {
                ch20_value = value;
                OnPropertyChanged("ch20");
            }
        }
        public Decimal ch21
        {
            get { return ch21_value; }
            set
            {
                ch21_value = value;
                OnPropertyChanged("ch21");
            }
        }
        public Decimal ch22
        {
            get { return ch22_value; }
            set
            {
                ch22_value = value;
                OnPropertyChanged("ch22");
            }
        }
        public Decimal ch23
        {
            get { return ch23_value; }
            set
            {
                ch23_value = value;
                OnPropertyChanged("ch23");
            }
        }
        public Decimal ch24
        {
            get { return ch24_value; }
            set
            {
                ch24_value = value;
                OnPropertyChanged("ch24");
            }
        }
        public Decimal ch25
        {
            get { return ch25_value; }
            set
            {
                ch25_value = value;
                OnPropertyChanged("ch25");
            }
        }
        public Decimal ch26
        {
            get { return ch26_value; }
            set
            {
                ch26_value = value;
                OnPropertyChanged("ch26");
            }
        }
        public Decimal ch27
        {
            get { return ch27_value; }
            set
            {
                ch27_value = value;
                OnPropertyChanged("ch27");
            }
        }
        public Decimal ch28
        {
            get { return ch28_value; }
            set
            {
                ch28_value = value;
                OnPropertyChanged("ch28");
            }
        }
        public Decimal ch29
        {
            get { return ch29_value; }
            set
            {
                ch29_value = value;
                OnPropertyChanged("ch29");
            }
        }
        public Decimal ch30
        {
            get { return ch30_value; }
            set
            {
                ch30_value = value;
                OnPropertyChanged("ch30");
            }
        }
        public Decimal ch31
        {
            get { return ch31_value; }
            set
            {
                ch31_value = value;
                OnPropertyChanged("ch31");
            }
        }
        public Decimal ch32
        {
            get { return ch32_value; }
            set
            {
                ch32_value = value;
                OnPropertyChanged("ch32");
            }
        }
        public Boolean Configured
        {
            get { return Configured_value; }
            set
            {
                Configured_value = value;
                OnPropertyChanged("Configured");
            }
        }
        public Boolean Updated
        {
            get { return Updated_value; }
            set
            {
                Updated_value = value;
                OnPropertyChanged("Updated");
            }
        }
        public Boolean Cmd_ok
        {
            get { return Cmd_ok_value; }
            set
            {
                Cmd_ok_value = value;
                OnPropertyChanged("Cmd_ok");
            }
        }
        public Boolean DateTime_ok
        {
            get { return DateTime_ok_value; }
            set
            {
                DateTime_ok_value = value;
                OnPropertyChanged("DateTime_ok");
            }
        }
        /// <summary>
        /// Stores the array reference itself, so later edits to the caller's array change key
        /// without refreshing keyStr. Setting key raises no "key" notification; listeners see only
        /// the "keyStr" change raised by the keyStr setter. The array needs at least 16 bytes, and
        /// a null value throws on the indexing below.
        /// </summary>
        public byte[] key
        {
            get { return key_value; }
            set
            {
                key_value = value;
                // Writes the bytes from index 15 down to 0 as 32 uppercase hex digits. For
                // example, bytes 0x01, 0x02 ... 0x10 give "100F0E0D0C0B0A090807060504030201".
                keyStr = String.Format("{0:X2}{1:X2}{2:X2}{3:X2}{4:X2}{5:X2}{6:X2}{7:X2}{8:X2}{9:X2}{10:X2}{11:X2}{12:X2}{13:X2}{14:X2}{15:X2}", value[15], value[14], value[13],
                                            value[12], value[11], value[10], value[9], value[8], value[7], value[6], value[5], value[4], value[3], value[2], value[1], value[0]);
            }
        }




        /// <summary>
        /// Default istanciator
        /// </summary>
        public CBitem()
        {
            // Allocates every sub-object so loConf, sysConf and commConf are usable at once, and
            // sets a 16-byte key so the key setter can fill keyStr.
            loConf = new LoraConf();
            sysConf = new SysConfCB();
            commConf = new CommSett[2];
            commConf[0] = new CommSett();
            commConf[1] = new CommSett();
            key = new byte[16];
        }

        /// <summary>
        /// Istanciator from ID, MAC, KEY, RAW, PREAM, FIXEDPKG and FREQ
        /// </summary>
        /// <param name="id">CB ID</param>
        /// <param name="mac">CB MAC address</param>
        /// <param name="key">Encrypton key</param>
        /// <param name="raw">Raw configured bits</param>
        /// <param name="pream">Number of preamble byte</param>
        /// <param name="fixedPkg">Lenght of package without encryption</param>
        /// <param name="freq">Frequency of lora transmission</param>
        public CBitem(int id, String mac, byte[] key, UInt32 raw, UInt16 pream, UInt16 fixedPkg, UInt32 freq)
        {
            // Allocates the sub-objects before setting the LoRa fields, because those lines write
            // into loConf. The key passed in goes through the key setter and needs at least 16
            // bytes.
            loConf = new LoraConf();
            sysConf = new SysConfCB();
            commConf = new CommSett[2];
            commConf[0] = new CommSett();
            commConf[1] = new CommSett();
            this.id = id;
            this.mac = mac;
            this.key = key;
            this.loConf.rawBits = raw;
            this.loConf.PreamLength = pream;
            this.loConf.FixedPkLength = fixedPkg;
            this.loConf.Frq = freq;
        }


        /// <summary>
        /// Sets only these fields and a 16-byte key. loConf, sysConf and commConf stay null, so
        /// loConf must be assigned before updateFromBytes is called on an instance made here.
        /// </summary>
        public CBitem(int id, String mac, String date, double lat, double lon)
        {
            this.id = id;
            this.mac = mac;
            this.date = date;
            this.lat = lat;
            this.lon = lon;
            this.key = new byte[16];
        }

        /// <summary>
        /// Needs at least 20 elements because it reads up to val[19]. It reads val[1] to val[5],
        /// val[10] to val[13] and val[16] to val[19], and ignores val[0] and the others.
        /// Two-register values take the low word from the lower index. The method always returns
        /// true.
        /// </summary>
        public bool updateFromBytes(ushort[] val)
        {
            String module = String.Format("{0:X2}.{1:X2}.{2:X2}.{3:X2}.{4:X2}.{5:X2}.{6:X2}.{7:X2}", val[19] >> 8, val[19] & 0xFF,
                val[18] >> 8, val[18] & 0xFF, val[17] >> 8, val[17] & 0xFF, val[16] >> 8, val[16] & 0xFF);
            // For example, val[5] = 0x0001 and val[4] = 0x0002 give rawBits = 0x00010002.
            UInt32 rawBits = (((UInt32)val[5]) << 16) | ((UInt32)val[4]);
            UInt16 preamLength = val[10];
            UInt16 fixPktLength = val[11];
            // Shift binds tighter than |, so this equals (val[13] << 16) | val[12]. For example,
            // val[13] = 0x0001 and val[12] = 0x2345 give 0x00012345.
            UInt32 frq = ((UInt32)val[13]) << 16 | val[12];

            id = val[1];
            chann_count = val[2];
            // The low byte becomes the first character. For example, val[3] = 0x3253 gives 'S'
            // then '2', the "S2" that updateHoldingFromBytes checks for.
            char[] template_char = { (char)(val[3] & 0xff), (char)(val[3] >> 8) };
            template = new String(template_char);
            mac = module;

            // Writes into the existing loConf, so it throws if loConf is null, as it is after the
            // date constructor.
            loConf.rawBits = rawBits;
            loConf.PreamLength = preamLength;
            loConf.FixedPkLength = fixPktLength;
            loConf.Frq = frq;
            return true;
        }
        /// <summary>
        /// With template "S2" it reads val[0] to val[38], so the array needs at least 39 elements.
        /// With any other template it changes nothing and still returns true. Each assignment goes
        /// through a wrapper, so a full decode raises 35 notifications.
        /// </summary>
        public bool updateHoldingFromBytes(ushort[] val)
        {
            int i = 0;
            if (template == "S2")
            {
                // Relies on C# evaluating arguments left to right: each pair reads the low byte of
                // a register and then, with i++, its high byte, using registers 0, 1 and 2. The
                // second field is the high byte of val[0] plus one. The third is the low byte of
                // val[1] minus 100, taken as the low byte of (val[1] - 100). For example, val[0] =
                // 0x0B1F, val[1] = 0x0A7A and val[2] = 0x1E2D give "31/12/22 10:45:30".
                date = String.Format("{0:D2}/{1:D2}/{2:D2} {3:D2}:{4:D2}:{5:D2}", val[i] & 0xFF, (val[i++] >> 8) + 1, ((val[i] - 100) & 0xFF), val[i++] >> 8, val[i] & 0xFF, val[i++] >> 8);
                // i is now 3, so State comes from val[3].
                State = val[i++];
                // The cast reinterprets the 16 bits as signed, so 0xFFFF becomes -1.
                Volt = (Int16)val[i++];
                // Tenths of a unit from an unsigned register, so 253 gives 25.3 and the result is
                // never negative.
                Temp = (Decimal)val[i++] / 10;
                // Skipping val[6] makes ch1 start at val[7].
                i++; //banda di rispetto DAC1
                // ch1 to ch32 come from val[7] to val[38], each divided by 10. For example, 1234
                // becomes 123.4.
                ch1 = (Decimal)val[i++] / 10;
                ch2 = (Decimal)val[i++] / 10;
                ch3 = (Decimal)val[i++] / 10;
                ch4 = (Decimal)val[i++] / 10;
                ch5 = (Decimal)val[i++] / 10;
                ch6 = (Decimal)val[i++] / 10;
                ch7 = (Decimal)val[i++] / 10;
                ch8 = (Decimal)val[i++] / 10;
                ch9 = (Decimal)val[i++] / 10;
                ch10 = (Decimal)val[i++] / 10;
                ch11 = (Decimal)val[i++] / 10;
                ch12 = (Decimal)val[i++] / 10;
                ch13 = (Decimal)val[i++] / 10;
                ch14 = (Decimal)val[i++] / 10;
                ch15 = (Decimal)val[i++] / 10;
                ch16 = (Decimal)val[i++] / 10;
                ch17 = (Decimal)val[i++] / 10;
                ch18 = (Decimal)val[i++] / 10;
                ch19 = (Decimal)val[i++] / 10;
                ch20 = (Decimal)val[i++] / 10;
                ch21 = (Decimal)val[i++] / 10;
                ch22 = (Decimal)val[i++] / 10;
                ch23 = (Decimal)val[i++] / 10;
                ch24 = (Decimal)val[i++] / 10;
                ch25 = (Decimal)val[i++] / 10;
                ch26 = (Decimal)val[i++] / 10;
                ch27 = (Decimal)val[i++] / 10;
                ch28 = (Decimal)val[i++] / 10;
                ch29 = (Decimal)val[i++] / 10;
                ch30 = (Decimal)val[i++] / 10;
                ch31 = (Decimal)val[i++] / 10;
                ch32 = (Decimal)val[i++] / 10;
            }

            return true;
        }
    }




}
