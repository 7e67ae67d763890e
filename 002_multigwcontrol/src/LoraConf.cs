/*
 * Holds one LoRa device's radio settings, status flags, labels and raw command bytes as bindable
 * properties that raise PropertyChanged when set. The radio settings are packed into one 32-bit
 * word, rawBits. Setting rawBits decodes it into four flags and four small fields. Setting any of
 * those parts writes its own bit range back into the word, so the word and its parts stay in step.
 * The command and value properties parse hex text into the byte arrays commandHexa and valueHexa,
 * and Copy carries only the five configuration values to a new instance.
 */
using System.ComponentModel;
using System.Collections.ObjectModel;
using System;
using System.Linq;
namespace multi_gw_control
{
  public class LoraConf : INotifyPropertyChanged
  {
    /// <summary>
    /// Each of these enums numbers its members from 0 upward in the listed order, so BW500K is 3,
    /// SF12 is 6 and CR4_8 is 3.
    /// </summary>
    public enum Tag_bwType
    {
      BW62K = 0, BW125K, BW250K, BW500K
    };

    public enum Tag_sfType
    {
      SF6 = 0, SF7, SF8, SF9, SF10, SF11, SF12
    };

    public enum Tag_crType
    {
      CR4_5 = 0, CR4_6, CR4_7, CR4_8
    };

    /// <summary>
    /// Packed radio word: bit 0 LowDataRateOpt, bit 1 CRC_DIS, bit 2 Explicit_EN, bit 3 FixPkLn_EN,
    /// bits 4–7 BandWith, 8–11 CodingRate, 12–15 SFactor and 16–23 TXpwr. Bits 24–31 are kept but
    /// not decoded. The field is public, so writing it directly skips both the decoding and the
    /// change events.
    /// </summary>
    public uint rawBits_value;
    public ushort PreamLength_value;
    public ushort FixedPkLength_value;
    public uint Frq_value;
    public ulong LoRa_ID_value;

    // Attributes from rawBits

    private bool LowDataRateOpt_value;
    /// <summary>
    /// Decoded parts of rawBits; each is changed only through its property, which also rewrites the
    /// matching bits of the word.
    /// </summary>
    private bool CRC_DIS_value;
    private bool Explicit_EN_value;
    private bool FixPkLn_EN_value;
    private byte BandWith_value;
    private byte CodingRate_value;
    private byte SFactor_value;
    private byte TXpwr_value;

    /// <summary>
    /// The value setter fills entries 0 to 127; this class never writes entries 128 to 254.
    /// </summary>
    public byte[] valueHexa = new byte[255];
    /// <summary>
    /// Receives the first two bytes parsed by the command setter.
    /// </summary>
    public byte[] commandHexa = new byte[2];

    private string ID_value;

    private string Label_device_readed_value;
    private string Label_anTop_device_value;
    private string Label_anBottom_device_value;
    private string Label_channel_device_value;
    private string Label_sysConfig_device_value;
    private string Label_holding_device_value;
    private string Label_ip_device_value;


    /// <summary>
    /// These status fields are public, so assigning them directly raises no PropertyChanged;
    /// assigning through the matching properties below does.
    /// </summary>
    public bool bTX_data_value;
    public byte IRQstat_value;
    public sbyte pktSNR_value;
    public sbyte pktRSSI_value;
    public sbyte RSSI_value;

    // Attribute for command with value
    public string command_value;
    public string value_value;


    public bool DigIn1_value;
    public bool DigIn2_value;
    public bool IDPROG_SW_value;
    public bool BOOTLOADER_SW_value;
    public bool DEFAULT_CFGLOAD_value;
    public bool bLora_OK_value;
    public bool bHV_OK_value;
    public bool bRS485_OK_value;
    public bool bSlave_OK_value;
    public bool bEFLASH_OK_value;
    public bool bRTC_OK_value;
    public bool bSRAM_OK_value;
    public bool bHV_RECVOK_value;
    public bool bPendingData_value;
    public ObservableCollection<AnalogCurrent> analogCurrent;

    public event PropertyChangedEventHandler PropertyChanged;
    public LoraConf()
    {
      analogCurrent = new ObservableCollection<AnalogCurrent>();

      // Starts the list with one entry per index 0 to 31, each built from its index and 0.
      for (int i = 0; i < 32; i++)
      {
        AnalogCurrent ancurrent = new AnalogCurrent(i, 0);
        analogCurrent.Add(ancurrent);
      }
    }

    /// <summary>
    /// Copies only rawBits, PreamLength, FixedPkLength, Frq and LoRa_ID. Labels, status fields and
    /// command bytes are not carried over, and the copy keeps its own fresh 32-entry list. Going
    /// through the rawBits property makes the copy decode the word, so its BandWith, SFactor and
    /// flags match the source.
    /// </summary>
    public LoraConf Copy()
    {
      LoraConf cp = new LoraConf();
      cp.rawBits = this.rawBits;
      cp.PreamLength = this.PreamLength;
      cp.FixedPkLength = this.FixedPkLength;
      cp.Frq = this.Frq;
      cp.LoRa_ID = this.LoRa_ID;
      return cp;
    }

    public byte BandWith
    {
      get { return (BandWith_value); }
      set
      {
        if (BandWith_value != value)
        {
          BandWith_value = value;
          // Clears bits 4 to 7 and ORs the new value in at bit 4. The value is not masked, so
          // anything above 15 also sets bits from 8 up. Example: 2 puts 0010 in bits 4–7, which
          // adds 0x20 to the word.
          rawBits_value &= ~((1U << 4) | (1U << 5) | (1U << 6) | (1U << 7));
          rawBits_value |= (Convert.ToUInt32(value) << 4);
          // do what the setter does normally
          rawBits = rawBits_value;
          OnPropertyChanged("rawBits");
          OnPropertyChanged("BandWith");
        }
      }
    }

    public byte CodingRate
    {
      get { return (CodingRate_value); }
      set
      {
        if (CodingRate_value != value)
        {
          CodingRate_value = value;
          // Same pattern over bits 8 to 11; a CodingRate of 3 leaves 0x300 in that range.
          rawBits_value &= ~((1U << 8) | (1U << 9) | (1U << 10) | (1U << 11));
          rawBits_value |= (Convert.ToUInt32(value) << 8);
          OnPropertyChanged("rawBits");
          OnPropertyChanged("CodingRate");
        }
      }
    }

    public byte SFactor
    {
      get { return (SFactor_value); }
      set
      {
        if (SFactor_value != value)
        {
          SFactor_value = value;
          // Bits 12 to 15; an SFactor of 7 gives 0x7000 there.
          rawBits_value &= ~((1U << 12) | (1U << 13) | (1U << 14) | (1U << 15));
          rawBits_value |= (Convert.ToUInt32(value) << 12);
          OnPropertyChanged("rawBits");
          OnPropertyChanged("SFactor");
        }
      }
    }

    public byte TXpwr
    {
      get { return (TXpwr_value); }
      set
      {
        if (TXpwr_value != value)
        {
          TXpwr_value = value;
          // TXpwr spans a whole byte, bits 16 to 23, so every byte value fits without spilling
          // into other bits; 20 gives 0x140000.
          rawBits_value &= ~((1U << 16) | (1U << 17) | (1U << 18) | (1U << 19) |
              (1U << 20) | (1U << 21) | (1U << 22) | (1U << 23));
          rawBits_value |= (Convert.ToUInt32(value) << 16);
          OnPropertyChanged("rawBits");
          OnPropertyChanged("TXpwr");
        }
      }
    }

    public ushort PreamLength
    {
      get { return (PreamLength_value); }
      set
      {
        // Unlike the rawBits parts, these setters raise PropertyChanged on every assignment, even
        // when the value is unchanged.
        PreamLength_value = value;
        OnPropertyChanged("PreamLength");
      }
    }

    public ushort FixedPkLength
    {
      get { return (FixedPkLength_value); }
      set
      {
        FixedPkLength_value = value;
        OnPropertyChanged("FixedPkLength");
      }
    }

    public uint Frq
    {
      get { return (Frq_value); }
      set
      {
        Frq_value = value;
        OnPropertyChanged("Frq");

      }
    }

    public ulong LoRa_ID
    {
      get { return (LoRa_ID_value); }
      set
      {
        LoRa_ID_value = value;
        OnPropertyChanged("LoRa_ID");
      }
    }


    public uint rawBits
    {
      get { return (rawBits_value); }
      set
      {
        // The equality check stops re-entry. Any path that comes back into this setter during
        // decoding finds the word unchanged and returns, so decoding runs once for each new word.
        if (rawBits_value != value)
        {
          // The word is stored before decoding, so each part setter clears and re-ORs bits that
          // already hold the same value, and the word ends unchanged. Parts that already equal
          // their decoded value raise no event of their own. Example: 0x00147025 decodes to
          // LowDataRateOpt and Explicit_EN true, CRC_DIS and FixPkLn_EN false, BandWith 2,
          // CodingRate 0, SFactor 7 and TXpwr 20.
          rawBits_value = value;
          BandWith = (byte)((rawBits_value >> 4) & 15);
          CodingRate = (byte)((rawBits_value >> 8) & 15);
          SFactor = (byte)((rawBits_value >> 12) & 15);
          TXpwr = (byte)((rawBits_value >> 16) & 255);
          LowDataRateOpt = (rawBits_value & 1) != 0;
          CRC_DIS = (rawBits_value & 2) != 0;
          Explicit_EN = (rawBits_value & 4) != 0;
          FixPkLn_EN = (rawBits_value & 8) != 0;
          OnPropertyChanged("rawBits");
        }
      }
    }

    public bool LowDataRateOpt
    {
      get { return (LowDataRateOpt_value); }
      set
      {
        if (LowDataRateOpt_value != value)
        {
          LowDataRateOpt_value = value;
          // Convert.ToUInt32 maps true to 1 and false to 0, so clearing the bit and then ORing
          // sets bit 0 to the flag.
          rawBits_value &= ~1U;
          rawBits_value |= Convert.ToUInt32(value);
          OnPropertyChanged("rawBits");
          OnPropertyChanged("LowDataRateOpt");
        }
      }
    }

    public bool CRC_DIS
    {
      get { return (CRC_DIS_value); }
      set
      {
        if (CRC_DIS_value != value)
        {
          CRC_DIS_value = value;
          rawBits_value &= ~(1U << 1);
          rawBits_value |= (Convert.ToUInt32(value) << 1);
          OnPropertyChanged("rawBits");
          OnPropertyChanged("CRC_DIS");
        }
      }
    }

    public bool Explicit_EN
    {
      get { return (Explicit_EN_value); }
      set
      {
        if (Explicit_EN_value != value)
        {
          Explicit_EN_value = value;
          rawBits_value &= ~(1U << 2);
          rawBits_value |= (Convert.ToUInt32(value) << 2);
          OnPropertyChanged("rawBits");
          OnPropertyChanged("Explicit_EN");
        }
      }
    }

    public bool FixPkLn_EN
    {
      get { return (FixPkLn_EN_value); }
      set
      {
        if (FixPkLn_EN_value != value)
        {
          FixPkLn_EN_value = value;
          // Bit 3; a word with only FixPkLn_EN set reads 0x8.
          rawBits_value &= ~(1U << 3);
          rawBits_value |= (Convert.ToUInt32(value) << 3);
          OnPropertyChanged("rawBits");
          OnPropertyChanged("FixPkLn_EN");
        }
      }
    }

    public bool bTX_data
    {
      get { return (bTX_data_value); }
      set
      {
        bTX_data_value = value;
        OnPropertyChanged("bTX_data");
      }
    }

    public byte IRQstat
    {
      get { return (IRQstat_value); }
      set
      {
        IRQstat_value = value;
        OnPropertyChanged("IRQstat");
      }
    }

    public sbyte pktSNR
    {
      get { return (pktSNR_value); }
      set
      {
        pktSNR_value = value;
        OnPropertyChanged("pktSNR");
      }
    }

    public sbyte pktRSSI
    {
      get { return (pktRSSI_value); }
      set
      {
        pktRSSI_value = value;
        OnPropertyChanged("pktRSSI");
      }
    }

    public sbyte RSSI
    {
      get { return (RSSI_value); }
      set
      {
        RSSI_value = value;
        OnPropertyChanged("RSSI");
      }
    }

    public String command
    {
      get { return (command_value); }
      set
      {
        command_value = value;
        // The text is read as hex digits. An odd count of hex digits gets a leading "0" so the
        // digits pair into bytes. A null string throws here.
        if ((command_value.Count(Uri.IsHexDigit) % 2) != 0) { command_value = command_value.Insert(0, "0"); }
        // aux gets one nibble per hex digit, in order. Characters that are neither numeric nor
        // a–f/A–F are skipped, so separators such as spaces can sit between digits. More than 255
        // hex digits run past aux and throw IndexOutOfRangeException.
        byte[] aux = new byte[255];
        char[] chars = command_value.ToCharArray();
        int i = 0;
        foreach (char c in chars)
        {
          if (Char.IsNumber(c))
            aux[i++] = (byte)Char.GetNumericValue(c);
          else
            switch (c)
            {
              case 'A':
              case 'a':
                aux[i++] = 10;
                break;
              case 'B':
              case 'b':
                aux[i++] = 11;
                break;
              case 'C':
              case 'c':
                aux[i++] = 12;
                break;
              case 'D':
              case 'd':
                aux[i++] = 13;
                break;
              case 'E':
              case 'e':
                aux[i++] = 14;
                break;
              case 'F':
              case 'f':
                aux[i++] = 15;
                break;
            }
        }
        i = 0;
        // Only the first four nibbles are packed, high nibble first. Example: "1A3" is padded to
        // "01A3", which gives commandHexa {0x01, 0xA3}. "5" becomes "05" and gives {0x05, 0x00},
        // because unused aux entries stay 0.
        while (i < 2)
        {
          commandHexa[i] = (byte)((aux[2 * i] << 4) | (aux[2 * i + 1]));
          i++;
        }
        OnPropertyChanged("command");
      }
    }

    public String value
    {
      get { return (value_value); }
      set
      {
        value_value = value;
        // As in command, hex digits are counted, an odd count gets a leading "0", and a null
        // string throws.
        if ((value_value.Count(Uri.IsHexDigit) % 2) != 0) { value_value = value_value.Insert(0, "0"); }
        // aux has 256 slots, room for 128 bytes; more than 256 hex digits throw
        // IndexOutOfRangeException.
        byte[] aux = new byte[256];
        char[] chars = value_value.ToCharArray();
        int i = 0;
        foreach (char c in chars)
        {
          if (Char.IsNumber(c))
            aux[i++] = (byte)Char.GetNumericValue(c);
          else
            switch (c)
            {
              case 'A':
              case 'a':
                aux[i++] = 10;
                break;
              case 'B':
              case 'b':
                aux[i++] = 11;
                break;
              case 'C':
              case 'c':
                aux[i++] = 12;
                break;
              case 'D':
              case 'd':
                aux[i++] = 13;
                break;
              case 'E':
              case 'e':
                aux[i++] = 14;
                break;
              case 'F':
              case 'f':
                aux[i++] = 15;
                break;
            }
        }
        i = 0;
        // Always packs 128 bytes into valueHexa and zero-fills past the given digits. Example:
        // "ABC" becomes "0ABC", so valueHexa[0] is 0x0A, valueHexa[1] is 0xBC and entries 2 to 127
        // are 0.
        while (i < 128)
        {
          valueHexa[i] = (byte)((aux[2 * i] << 4) | (aux[2 * i + 1]));
          i++;
        }
        OnPropertyChanged("value");
      }
    }

    public string Label_device_readed
    {
      get { return (Label_device_readed_value); }
      set
      {
        // Label and ID setters store the text as given, null included, and notify on every set.
        Label_device_readed_value = value;
        OnPropertyChanged("Label_device_readed");
      }
    }

    public string Label_anTop_device
    {
      get { return (Label_anTop_device_value); }
      set
      {
        Label_anTop_device_value = value;
        OnPropertyChanged("Label_anTop_device");
      }
    }

    public string Label_anBottom_device
    {
      get { return (Label_anBottom_device_value); }
      set
      {
        Label_anBottom_device_value = value;
        OnPropertyChanged("Label_anBottom_device");
      }
    }
    public string Label_channel_device
    {
      get { return (Label_channel_device_value); }
      set
      {
        Label_channel_device_value = value;
        OnPropertyChanged("Label_channel_device");
      }
    }


    public string Label_ip_device
    {
      get { return (Label_ip_device_value); }
      set
      {
        Label_ip_device_value = value;
        OnPropertyChanged("Label_ip_device");
      }
    }

    public string Label_holding_device
    {
      get { return (Label_holding_device_value); }
      set
      {
        Label_holding_device_value = value;
        OnPropertyChanged("Label_holding_device");
      }
    }

    public string Label_sysConfig_device
    {
      get { return (Label_sysConfig_device_value); }
      set
      {
        Label_sysConfig_device_value = value;
        OnPropertyChanged("Label_sysConfig_device");
      }
    }

    public string ID
    {
      get { return (ID_value); }
      set
      {
        ID_value = value;
        OnPropertyChanged("ID");
      }
    }

    public bool DigIn1
    {
      get { return (DigIn1_value); }
      set
      {
        // Status flag setters store and notify without comparing, so repeated equal values still
        // raise PropertyChanged.
        DigIn1_value = value;
        OnPropertyChanged("DigIn1");
      }
    }

    public bool DigIn2
    {
      get { return (DigIn2_value); }
      set
      {
        DigIn2_value = value;
        OnPropertyChanged("DigIn2");
      }
    }

    public bool IDPROG_SW
    {
      get { return (IDPROG_SW_value); }
      set
      {
        IDPROG_SW_value = value;
        OnPropertyChanged("IDPROG_SW");
      }
    }

    public bool BOOTLOADER_SW
    {
      get { return (BOOTLOADER_SW_value); }
      set
      {
        BOOTLOADER_SW_value = value;
        OnPropertyChanged("BOOTLOADER_SW");
      }
    }

    public bool DEFAULT_CFGLOAD
    {
      get { return (DEFAULT_CFGLOAD_value); }
      set
      {
        DEFAULT_CFGLOAD_value = value;
        OnPropertyChanged("DEFAULT_CFGLOAD");
      }
    }

    public bool bLora_OK
    {
      get { return (bLora_OK_value); }
      set
      {
        bLora_OK_value = value;
        OnPropertyChanged("bLora_OK");
      }
    }

    public bool bHV_OK
    {
      get { return (bHV_OK_value); }
      set
      {
        bHV_OK_value = value;
        OnPropertyChanged("bHV_OK");
      }
    }

    public bool bRS485_OK
    {
      get { return (bRS485_OK_value); }
      set
      {
        bRS485_OK_value = value;
        OnPropertyChanged("bRS485_OK");
      }
    }

    public bool bSlave_OK
    {
      get { return (bSlave_OK_value); }
      set
      {
        bSlave_OK_value = value;
        OnPropertyChanged("bSlave_OK");
      }
    }

    public bool bEFLASH_OK
    {
      get { return (bEFLASH_OK_value); }
      set
      {
        bEFLASH_OK_value = value;
        OnPropertyChanged("bEFLASH_OK");
      }
    }

    public bool bRTC_OK
    {
      get { return (bRTC_OK_value); }
      set
      {
        bRTC_OK_value = value;
        OnPropertyChanged("bRTC_OK");
      }
    }

    public bool bSRAM_OK
    {
      get { return (bSRAM_OK_value); }
      set
      {
        bSRAM_OK_value = value;
        OnPropertyChanged("bSRAM_OK");
      }
    }

    public bool bHV_RECVOK
    {
      get { return (bHV_RECVOK_value); }
      set
      {
        bHV_RECVOK_value = value;
        OnPropertyChanged("bHV_RECVOK");
      }
    }

    public bool bPendingData
    {
      get { return (bPendingData_value); }
      set
      {
        bPendingData_value = value;
        OnPropertyChanged("bPendingData");
      }
    }

    protected void OnPropertyChanged(string name)
    {
      // The delegate is copied to a local before the null check. A handler removed on another
      // thread between the check and the call then cannot cause a NullReferenceException.
      PropertyChangedEventHandler handler = PropertyChanged;
      if (handler != null)
      {
        handler(this, new PropertyChangedEventArgs(name));
      }
    }
  }
}
