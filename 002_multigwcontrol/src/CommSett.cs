/*
 * Holds one set of serial-link settings (slave id, timeout, baud rate, character length, parity,
 * stop bits and the ID_ovr flag) and raises PropertyChanged from each setter. Copy builds an
 * independent instance with the same seven values.
 */
using System;
using System.ComponentModel;

namespace multi_gw_control
{
    public class CommSett : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            // Copies the delegate to a local first, so a handler removed between the null check
            // and the call cannot turn the call into a null dereference.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
        public CommSett()
        {
            OnPropertyChanged("");
        }
        /// <summary>
        /// Copies all seven values through the setters of a new instance. Every field is a value
        /// type, so the copy shares no state with the source, and it carries none of the source's
        /// PropertyChanged subscribers.
        /// </summary>
        public CommSett Copy()
        {
            CommSett temp = new CommSett();
            temp.slaveId = this.slaveId;
            temp.timeout = this.timeout;
            temp.baudrate = this.baudrate;
            temp.charLen = this.charLen;
            temp.parity = this.parity;
            temp.stopBit = this.stopBit;
            temp.ID_ovr = this.ID_ovr;
            return temp;
        }

        /// <summary>
        /// The backing fields stay private, so each change goes through a setter and raises the
        /// matching property name.
        /// </summary>
        private ushort slaveId_value;
        private ushort timeout_value;
        private UInt32 baudrate_value;
        private byte charLen_value;
        private byte parity_value;
        private byte stopBit_value;
        private bool ID_ovr_value;
        public ushort slaveId
        {
            get
            {
                return slaveId_value;
            }
            set
            {
                slaveId_value = value;
                OnPropertyChanged("slaveId");
            }
        }
        public ushort timeout
        {
            get
            {
                return timeout_value;
            }
            set
            {
                timeout_value = value;
                OnPropertyChanged("timeout");
            }
        }
        public UInt32 baudrate
        {
            get
            {
                return baudrate_value;
            }
            set
            {
                baudrate_value = value;
                OnPropertyChanged("baudrate");
            }
        }
        public byte charLen
        {
            get
            {
                return charLen_value;
            }
            set
            {
                charLen_value = value;
                OnPropertyChanged("charLen");
            }
        }
        public byte parity
        {
            get
            {
                return parity_value;
            }
            set
            {
                parity_value = value;
                OnPropertyChanged("parity");
            }
        }
        public byte stopBit
        {
            get
            {
                return stopBit_value;
            }
            set
            {
                stopBit_value = value;
                OnPropertyChanged("stopBit");
            }
        }
        public bool ID_ovr
        {
            get
            {
                return ID_ovr_value;
            }
            set
            {
                ID_ovr_value = value;
                OnPropertyChanged("ID_ovr");
            }
        }

    }
}
