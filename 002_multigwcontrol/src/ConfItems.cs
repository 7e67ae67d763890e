/*
 * Holds configuration values as objects that report their own changes: an analog channel's K,
 * offset and nMean, a channel map entry, HV settings, and a gateway's network and system settings.
 * Every notifying property is a pair. A public auto-property ending in _value only stores the
 * value. A wrapper with the plain name stores into that twin and then raises PropertyChanged with
 * the wrapper's name. Listeners therefore learn only of changes made through the wrappers. Writes
 * to the _value properties, and to the n properties, pass without any event.
 */
using System;
using System.ComponentModel;

namespace multi_gw_control
{
    /// <summary>
    /// One analog channel of the Analog Bottom and Analog Top tables: three floats, two registers
    /// each, K, offset and nMean.
    /// </summary>
    public class AnalogConfItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged with this object as sender. When nobody has subscribed, the null
        /// check turns it into a no-op.
        /// </summary>
        private void OnPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// These are public and settable, so code that writes K_value, offset_value or nMean_value
        /// directly changes the value without raising PropertyChanged, and listeners are not told.
        /// </summary>
        public float K_value { get; set; }
        public float offset_value { get; set; }
        public float nMean_value { get; set; }

        /// <summary>
        /// The setter raises PropertyChanged on every assignment, even when the new value equals
        /// the old one, because nothing compares them.
        /// </summary>
        public float K
        {
            get { return K_value; }
            set
            {
                K_value = value;
                OnPropertyChanged("K");
            }
        }
        public float offset
        {
            get { return offset_value; }
            set
            {
                offset_value = value;
                OnPropertyChanged("offset");
            }
        }
        public float nMean
        {
            get { return nMean_value; }
            set
            {
                nMean_value = value;
                OnPropertyChanged("nMean");
            }
        }

        /// <summary>
        /// n raises no PropertyChanged, so a change to it is not reported to listeners.
        /// </summary>
        public int n { get; set; }

        /// <summary>
        /// Chains to the four-argument form, where n comes last: new AnalogConfItem(4) gives K = 1,
        /// offset = 0, nMean = 1, n = 4.
        /// </summary>
        public AnalogConfItem(int n) : this(1, 0, 1, n)
        {
        }

        public AnalogConfItem(float K, float offset, float nMean, int n)
        {
            // Assigning through the wrappers raises PropertyChanged three times, but no handler
            // can be attached yet inside the constructor, so only the stored values take effect.
            this.K = K;
            this.offset = offset;
            this.nMean = nMean;
            this.n = n;
        }
    }

    /// <summary>
    /// One entry of the channel map: the channel that input n is mapped to.
    /// </summary>
    public class ChannelItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// As with the float _value properties above, writing channel_value directly skips the
        /// notification that the channel setter raises.
        /// </summary>
        public int channel_value { get; set; }

        public int channel
        {
            get { return channel_value; }
            set
            {
                channel_value = value;
                OnPropertyChanged("channel");
            }
        }

        public int n { get; set; }

        /// <summary>
        /// Maps input n to the channel of the same number: ChannelItem(5) gives n = 5, channel = 5.
        /// </summary>
        public ChannelItem(int n) : this(n, n)
        {
        }

        /// <summary>
        /// The argument order is n then channel, while AnalogConfItem takes n last. Both are int,
        /// so swapping them still compiles.
        /// </summary>
        public ChannelItem(int n, int channel)
        {
            this.n = n;
            this.channel = channel;
        }
    }

    /// <summary>
    /// HV settings of a slave, sent as three floats.
    /// </summary>
    public class HVConf : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// There is no constructor, so K, offset and threshold start at 0.0 until set.
        /// </summary>
        public double K_value { get; set; }
        public double offset_value { get; set; }
        public double threshold_value { get; set; }

        public double K
        {
            get { return K_value; }
            set
            {
                K_value = value;
                OnPropertyChanged("K");
            }
        }
        public double offset
        {
            get { return offset_value; }
            set
            {
                offset_value = value;
                OnPropertyChanged("offset");
            }
        }
        public double threshold
        {
            get { return threshold_value; }
            set
            {
                threshold_value = value;
                OnPropertyChanged("threshold");
            }
        }
    }

    /// <summary>
    /// GW Config tab: IP settings, NTP server and sys config of a gateway.
    /// </summary>
    public class CommSettGW : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Each address is held as four separate ushort parts with no range check, so a value such
        /// as 300 is stored and reported as given.
        /// </summary>
        public ushort ipAddr0_value { get; set; }
        public ushort ipAddr1_value { get; set; }
        public ushort ipAddr2_value { get; set; }
        public ushort ipAddr3_value { get; set; }
        public ushort netmask0_value { get; set; }
        public ushort netmask1_value { get; set; }
        public ushort netmask2_value { get; set; }
        public ushort netmask3_value { get; set; }
        public ushort gateway0_value { get; set; }
        public ushort gateway1_value { get; set; }
        public ushort gateway2_value { get; set; }
        public ushort gateway3_value { get; set; }
        /// <summary>
        /// Nothing sets this at construction, so ntp_server is null until assigned, and every
        /// numeric setting starts at 0.
        /// </summary>
        public String ntp_server_value { get; set; }
        /// <summary>
        /// sysMode and sysNloraFail are int while the other sys settings are ushort, so only these
        /// two can hold negative values or values above 65535.
        /// </summary>
        public int sysMode_value { get; set; }
        public ushort sysDLogInterval_value { get; set; }
        public ushort sysTimeOutCfgMode_value { get; set; }
        public int sysNloraFail_value { get; set; }

        /// <summary>
        /// Setting one part notifies only that part's name, for example ipAddr2, so rewriting a
        /// whole address raises four separate events.
        /// </summary>
        public ushort ipAddr0
        {
            get { return ipAddr0_value; }
            set
            {
                ipAddr0_value = value;
                OnPropertyChanged("ipAddr0");
            }
        }
        public ushort ipAddr1
        {
            get { return ipAddr1_value; }
            set
            {
                ipAddr1_value = value;
                OnPropertyChanged("ipAddr1");
            }
        }
        public ushort ipAddr2
        {
            get { return ipAddr2_value; }
            set
            {
                ipAddr2_value = value;
                OnPropertyChanged("ipAddr2");
            }
        }
        public ushort ipAddr3
        {
            get { return ipAddr3_value; }
            set
            {
                ipAddr3_value = value;
                OnPropertyChanged("ipAddr3");
            }
        }
        public ushort netmask0
        {
            get { return netmask0_value; }
            set
            {
                netmask0_value = value;
                OnPropertyChanged("netmask0");
            }
        }
        public ushort netmask1
        {
            get { return netmask1_value; }
            set
            {
                netmask1_value = value;
                OnPropertyChanged("netmask1");
            }
        }
        public ushort netmask2
        {
            get { return netmask2_value; }
            set
            {
                netmask2_value = value;
                OnPropertyChanged("netmask2");
            }
        }
        public ushort netmask3
        {
            get { return netmask3_value; }
            set
            {
                netmask3_value = value;
                OnPropertyChanged("netmask3");
            }
        }
        public ushort gateway0
        {
            get { return gateway0_value; }
            set
            {
                gateway0_value = value;
                OnPropertyChanged("gateway0");
            }
        }
        public ushort gateway1
        {
            get { return gateway1_value; }
            set
            {
                gateway1_value = value;
                OnPropertyChanged("gateway1");
            }
        }
        public ushort gateway2
        {
            get { return gateway2_value; }
            set
            {
                gateway2_value = value;
                OnPropertyChanged("gateway2");
            }
        }
        public ushort gateway3
        {
            get { return gateway3_value; }
            set
            {
                gateway3_value = value;
                OnPropertyChanged("gateway3");
            }
        }
        public String ntp_server
        {
            get { return ntp_server_value; }
            set
            {
                ntp_server_value = value;
                OnPropertyChanged("ntp_server");
            }
        }
        public int sysMode
        {
            get { return sysMode_value; }
            set
            {
                sysMode_value = value;
                OnPropertyChanged("sysMode");
            }
        }
        public ushort sysDLogInterval
        {
            get { return sysDLogInterval_value; }
            set
            {
                sysDLogInterval_value = value;
                OnPropertyChanged("sysDLogInterval");
            }
        }
        public ushort sysTimeOutCfgMode
        {
            get { return sysTimeOutCfgMode_value; }
            set
            {
                sysTimeOutCfgMode_value = value;
                OnPropertyChanged("sysTimeOutCfgMode");
            }
        }
        public int sysNloraFail
        {
            get { return sysNloraFail_value; }
            set
            {
                sysNloraFail_value = value;
                OnPropertyChanged("sysNloraFail");
            }
        }
    }
}
