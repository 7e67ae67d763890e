/*
 * Manages the gateway list shown in a window, bound to MainWindow.main.GwLinkedList, which this
 * window shares with the main window rather than copying. Gateways are added one at a time from a
 * text box or loaded from a .gws file in which each line is "ip user pass", and they can be saved
 * back in that format. Closing the window only hides it, so the instance and its list binding
 * persist. GWstatus and AnalogCurrent are plain data holders declared alongside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.IO.Ports;
using System.Windows.Threading;
using System.IO;
using Microsoft.Win32;


namespace multi_gw_control
{
    // -------------------------------------------------------------------------------------
    // GW comm class
    public class GWstatus
    {
        public UInt16 GW_status = 0;                  // GW communication status (0: OK, 1: NOK)
        public UInt16 lora_updating = 0;              // Lora-> GW SPI comm status (0: OK, 1: Writing )
        public bool CBCONF_modified = false;
        public bool CBT_modified = false;
        public bool LST_modified = false;
        public UInt16 SNTP_status = 0;
        public string mac; //GW mac address
        public string slId; //last slave Id updated
        public GWstatus()
        {
        }
    }
    //
    // -------------------------------------------------------------------------------------
    public class AnalogCurrent
    {
        /// <summary>
        /// Num and Value are set together by the two-argument constructor or separately after the
        /// empty one.
        /// </summary>
        public int Num { get; set; }
        public decimal Value { get; set; }

        public AnalogCurrent(){}

        public AnalogCurrent(int n, decimal value)
        {
            Num = n;
            Value = value;
        }
    }


    // -------------------------------------------------------------------------------------

    public partial class CommWindow : Window
    {

        // USB/serial
        public SerialPort ComPort;
        public bool ComPortConnected = false;
        public byte slaveId;

        // GW
        public byte[] buffResponse;
        public int responseLen;
        public bool waiting_read_response = false;

        public CommWindow()
        {
            InitializeComponent();
            this.Title = "GateWay ";
            // Allocates a 255-byte response buffer when the window is created.
            buffResponse = new byte[255];
            // Binds to the main window's own collection, so MainWindow.main must already be set
            // when this window is constructed, and changes made here show in both windows.
            list_GWs.ItemsSource = MainWindow.main.GwLinkedList;

            SelectedItemsBinder selectionBinder = new SelectedItemsBinder(list_GWs, this.list_GWs.SelectedItems);
            selectionBinder.Bind();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Prevent from exiting the commWindow
            e.Cancel = true;
            // Because the close is cancelled, the same window and its state can be shown again
            // later.
            this.Hide();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }
        private void Add_Item_Click(object sender, RoutedEventArgs e)
        {
            // The box takes one list line, "ip user pass", checked as the Load handlers do.
            List<string> l = tBox_ip_addr.Text.Split(' ').ToList();
            if (l.Count == 3)
            {
                // Numbers the new gateway Count + 1, giving 1 to n in insertion order. It passes
                // null for the file path because the entry did not come from a file. Split(' ')
                // keeps empty entries, so input with doubled spaces fails the count check.
                GWitem gw = new GWitem(l[0], l[1], l[2], MainWindow.main.GwLinkedList.Count + 1, null);
                MainWindow.main.GwLinkedList.Add(gw);
            }
            else
            {
                // The text box is left unchanged, so the line can be corrected and added again.
                MainWindow.main.addToLog("Fail to get info form line: " + tBox_ip_addr.Text, Brushes.Red);
            }
        }
        private void Load_Click(object sender, RoutedEventArgs e)
        {
            // Create OpenFileDialog 
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();

            dlg.DefaultExt = ".gws";
            dlg.Filter = "GWs Files (*.gws)|*.gws";
            
            // Get full file path
            Nullable<bool> result = dlg.ShowDialog();
            // A file was selected?
            if (result == true)
            {
                string fileName = System.IO.Path.GetFileNameWithoutExtension(dlg.FileName);
                // Appends to the current title rather than replacing it, so each load adds another
                // " : name" to the title.
                MainWindow.main.Title = MainWindow.main.Title + " : " + fileName;

                // Clear current collection
                MainWindow.main.GwLinkedList.Clear();

                string targetFile = dlg.FileName;

                using (System.IO.StreamReader myfile = System.IO.File.OpenText(targetFile))
                {
                    string line;
                    // Logged once the file opens, before any line is read, so the message appears
                    // even if no line is valid.
                    MainWindow.main.addToLog("File " + fileName + " loaded!", Brushes.Blue);
                    List<string> l = new List<string>();
                    while ((line = myfile.ReadLine()) != null)
                    {
                        l = line.Split(' ').ToList();
                        // Lines that do not split into exactly three parts are skipped without any
                        // log entry, and loading continues.
                        if (l.Count == 3)
                        {
                            // Records the file the entry came from, and numbers entries in file
                            // order starting at 1 because the list was cleared above.
                            GWitem gw = new GWitem(l[0], l[1], l[2], MainWindow.main.GwLinkedList.Count + 1, targetFile);
                            MainWindow.main.GwLinkedList.Add(gw);
                        }
                    }

                }
            }
        }
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Create SaveFileDialog 
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();

            // Initial save path creation on GWs_list folder
            System.IO.Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "GWs_list");
            // The directory is created first so the dialog can open in it. CreateDirectory does
            // nothing if the directory already exists.
            dlg.InitialDirectory = AppDomain.CurrentDomain.BaseDirectory + "GWs_list";
            dlg.DefaultExt = ".gws";
            dlg.Filter = "GWs Files (*.gws)|*.gws";

            // Get full file path
            Nullable<bool> result = dlg.ShowDialog();
            // A file was selected?
            if (result == true)
            {
                string targetFile = dlg.FileName;

                // CreateText overwrites any existing file, so the saved file holds only the
                // current list.
                using (StreamWriter writer = File.CreateText(targetFile))
                {
                    foreach (GWitem GW in MainWindow.main.GwLinkedList)
                    {
                        // One gateway is written per line as "ip user pass", with "\n" endings,
                        // which ReadLine accepts when the file is read back.
                        writer.Write(GW.ip_addr + " " + GW.user + " " + GW.pass + "\n");
                        // Each saved gateway is pointed at the file just written, the same way
                        // Load_Click links loaded entries to their source file.
                        GW.GWs_list_file = targetFile;
                    }
                }
            }
        }
    }
}
