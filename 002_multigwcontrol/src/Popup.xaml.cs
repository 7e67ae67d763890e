/*
 * Shows a progress window tied to a BackgroundWorker: creating it sets the application-wide wait
 * cursor, and its button asks the worker to cancel.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace multi_gw_control
{
    /// <summary>
    /// Generic popup window mode for displaying progress
    /// </summary>
    public partial class Popup : Window
    {
        private BackgroundWorker? worker;
        public Popup(BackgroundWorker w)
        {
            InitializeComponent();
            Mouse.OverrideCursor = Cursors.Wait;
            worker = w;
        }
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (worker != null)
            {
                // CancelAsync only sets CancellationPending, which the worker must poll.
                worker.CancelAsync();
            }
        }
    }
}
