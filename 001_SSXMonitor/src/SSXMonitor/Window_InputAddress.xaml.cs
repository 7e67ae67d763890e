/*
 * Modal dialog that edits a slave address held in an MbusReg supplied by the caller. OK or Enter
 * parses the text as a short; if it parses, the value goes into that same object and the dialog
 * closes with DialogResult true. If it does not parse, the dialog stays open with the text
 * selected. Cancel closes it with false.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SSXMonitor
{
    /// <summary>
    /// Lógica de interacción para Window_InputAddress.xaml
    /// </summary>
    public partial class Window_InputAddress : Window
    {
        /// <summary>
        /// Holds the caller's object, unless none was given, so the caller reads the result from
        /// its own reference after ShowDialog.
        /// </summary>
        public RegisterProcess.MbusReg Slave_Address;

        public Window_InputAddress(RegisterProcess.MbusReg slv_addr)
        {
            InitializeComponent();

            Slave_Address = slv_addr ?? new RegisterProcess.MbusReg();
            // With a null argument the box starts empty, and the address goes into a new entry.
            txBox_SlaveAddr.Text= slv_addr?.nValue.ToString();
        }

        /// <summary>
        /// On success, both nValue and name take the typed text; for example, 12 gives nValue 12
        /// and name 12. Text such as abc or 40000 fails to parse, sets nValue to -1 and returns
        /// false.
        /// </summary>
        private bool LoadAddres()
        {
            short new_addr;
            if (short.TryParse(txBox_SlaveAddr.Text, out new_addr))
            {
                Slave_Address.nValue = new_addr;
                Slave_Address.name = txBox_SlaveAddr.Text;
                return true;
            }
            Slave_Address.nValue = -1;
            return false;

        }
        private void btn_OK_Click(object sender, RoutedEventArgs e)
        {
            if (LoadAddres())
            {
                DialogResult = true;
                Close();
            }
            else
            {
                txBox_SlaveAddr.Focus();
                txBox_SlaveAddr.SelectAll();

            }
        }

        private void btn_Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Each time the dialog becomes visible, the address text is selected so it can be typed
        /// over at once.
        /// </summary>
        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.IsVisible)
            {
                txBox_SlaveAddr.Focus();
                txBox_SlaveAddr.SelectAll();
            }
         }

        private void txBox_SlaveAddr_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) {

                if (LoadAddres())
                {
                    DialogResult = true;
                    Close();
                }
                else
                {
                    txBox_SlaveAddr.Focus();
                    txBox_SlaveAddr.SelectAll();
                }

            }
            }
    }
}
