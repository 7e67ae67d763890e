/*
 * Runs a WPF control panel for a set of gateways read from a .gws file, each with its own list of
 * slave devices, and turns button and menu clicks into jobs. A handler fills a ProcItem and passes
 * it to Do_work_selected_GWs, which resolves the targets, locks the buttons and starts the job's
 * BackgroundWorker. Its DoWork starts one thread per gateway and polls them until they end or a
 * cancel arrives. Threads log through ReportProgress to ProgressChanged and addToLog on the UI
 * thread, and workCompleted unlocks the buttons. Single-slave reads take a shorter path,
 * Do_work_ONE_SLAVEs to read_one_slave_Completed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Timers;
using System.Diagnostics;
using NLog;
using Renci.SshNet;

namespace multi_gw_control
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The child window and the bound config objects are created once in the constructor; the
        /// XAML reaches the four config objects through the anonymous DataContext set there.
        /// </summary>
        public CommWindow wComm;
        public LoraConf loConf;
        public SysConfCB sysConf;
        public HVConf hvConf;
        public CommSettGW CommSettings_GW;
        /// <summary>
        /// Static handle to this window, assigned in the constructor; UIbuttConfirm.button2color
        /// uses it to reach the UI Dispatcher from other threads, and several handlers here go
        /// through it to the same lists.
        /// </summary>
        static public MainWindow main;

        /// <summary>
        /// Gateways shown in list_GWs. MenuFileLoad_Click rebuilds it from a .gws file, and so does
        /// workCompleted after an IP write. Each item's Id is its 1-based position at load time, so
        /// deleting items leaves gaps in the Ids.
        /// </summary>
        public ObservableCollection<GWitem> GwLinkedList { get; set; }//lista que une los GWs
        /// <summary>
        /// Jobs shown in list_process. Do_work_selected_GWs adds each one just before its worker
        /// starts, and a job is removed only through its Delete button or the delete-finished menu;
        /// single-slave reads are never added.
        /// </summary>
        public ObservableCollection<ProcItem> ProcLinkedList { get; set; }//lista que une los procesos(work)
        /// <summary>
        /// Bottom (20 rows) and top (18 rows) analog calibration rows. The write handlers pack each
        /// row as three floats of two registers each, so the list sizes set the register counts
        /// that are written.
        /// </summary>
        public ObservableCollection<AnalogConfItem> analogConfList { get; set; }//lista que une los analog
        public ObservableCollection<AnalogConfItem> analogConfListSlave { get; set; }//lista que une los analogSlaves
        /// <summary>
        /// 32 channel rows. The channel-map write packs them two per register into 16 registers,
        /// and the channel-map read rebuilds them in that layout.
        /// </summary>
        public ObservableCollection<ChannelItem> channelMapList { get; set; }

        /// <summary>
        /// enable_buttons(false) disables these when a job starts; workCompleted re-enables them,
        /// and so does the error path of Do_work_ONE_SLAVEs.
        /// </summary>
        public List<Button> butts_to_lock { get; set; }  //lista de los botones que bloquear al estart un work

        /// <summary>
        /// Gateway whose slaves fill listCBs, set by double-clicking a row in list_GWs. It stays
        /// null until then, and show_slaves_confirmation refuses every slave job while it is null.
        /// </summary>
        private GWitem gw_in_devices_list = null;
        public string str_tcp_addr;

        /// <summary>
        /// NLog logger that addToLog copies on-screen messages into, with the level chosen from the
        /// message brush.
        /// </summary>
        public Logger log = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Created in the constructor; Window_Closing stops and disposes it before it aborts the
        /// job threads.
        /// </summary>
        static System.Timers.Timer aTimer;
        
        //*******Scroll bar********
        ScrollViewer sv1;
        /// <summary>
        /// Internal ScrollViewers of listCBs and listCBs2. Window_Loaded looks them up, and the
        /// scroll handlers keep them at the same vertical offset.
        /// </summary>
        ScrollViewer sv2;
        //*******Scroll bar end********

        public MainWindow()
        {
            // Must run first: every named control used below, such as list_GWs and listCBs, exists
            // only once the XAML has been loaded.
            InitializeComponent();
            Title = "Multi GateWay Control";
            GwLinkedList = new ObservableCollection<GWitem>();
            // Each collection is bound once here. Later code clears and refills these same
            // instances rather than replacing them, so the ItemsSource bindings keep pointing at
            // live data.
            list_GWs.ItemsSource = GwLinkedList;
            ProcLinkedList = new ObservableCollection<ProcItem>();
            list_process.ItemsSource = ProcLinkedList;

            analogConfList = new ObservableCollection<AnalogConfItem>();
            listAnalogConfig.ItemsSource = analogConfList;
            analogConfListSlave = new ObservableCollection<AnalogConfItem>();
            listAnalogConfigSlave.ItemsSource = analogConfListSlave;
            channelMapList = new ObservableCollection<ChannelItem>();
            listChannels.ItemsSource = channelMapList;

            SelectedItemsBinder binder = new SelectedItemsBinder(listCBs, listCBs.SelectedItems);
            binder.Bind();

            main = this;

            wComm = new CommWindow();
            loConf = new LoraConf();
            sysConf = new SysConfCB();
            hvConf = new HVConf();
            CommSettings_GW = new CommSettGW();

            // The list shows loConf.analogCurrent. read_one_slave_Completed overwrites its entries
            // by index, 0 to 31, after a holding-register read.
            lstAnaloCurrent.ItemsSource = loConf.analogCurrent;

            // XAML bindings reach the config objects through this anonymous object, which holds
            // the references taken here. Assigning new objects to these fields later would leave
            // the UI bound to the old ones.
            DataContext = new { loConf = this.loConf, sysConf = this.sysConf, hvConf = this.hvConf, CommSettings_GW = this.CommSettings_GW };
            // Defaults fill the bound objects before any slave is read. The analog and channel
            // lists must exist with 20, 18 and 32 rows because the write handlers index into them.
            loraConfDefault();
            sysConf_slave_Default();
            analogConf_default();
            channelMapConf_default();

            // Buttons that would start another job; enable_buttons walks this list.
            butts_to_lock = new List<Button>();
            butts_to_lock.Add(butt_write_selecteds);
            butts_to_lock.Add(butt_write_selecteds_analog);
            butts_to_lock.Add(butt_write_selecteds_anTop);
            butts_to_lock.Add(butt_write_selecteds_channel);
            butts_to_lock.Add(butt_version);
            butts_to_lock.Add(butt_get_cbtb);
            butts_to_lock.Add(butt_send_cmd_to_all_ssx);
            butts_to_lock.Add(butt_send_cmd_to_gw);
            butts_to_lock.Add(butt_send_cmd_to_selecteds);

            // The timer raises Elapsed every 25 s on a thread-pool thread. With AutoReset it keeps
            // doing so until Window_Closing stops it.
            aTimer = new System.Timers.Timer(25000);
            aTimer.Elapsed += OnTimedEvent;
            aTimer.AutoReset = true;
            aTimer.Enabled = true;
        }

        /// <summary>
        /// Polls the configuration register of every loaded gateway in turn, through each item's
        /// MB_op, with a 500 ms gap between gateways. Elapsed fires again on schedule even while a
        /// pass is still running. With 60 gateways the sleeps alone add up to 30 s, longer than the
        /// 25 s interval, so passes would overlap.
        /// </summary>
        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            // The list is copied on the UI thread, which is the one that changes it.
            foreach (GWitem item in Dispatcher.Invoke(() => GwLinkedList.ToList()))
            {
                item.MB_op.MB_read(MBaddr.REG_GW_CFG, 1, false);
                Thread.Sleep(500);
            }
        }
        /// <summary>
        /// Despite the parameter name, true enables the listed buttons and false disables them.
        /// </summary>
        private void enable_buttons(bool locking)
        {
            foreach (Button butt in butts_to_lock)
            {
                butt.IsEnabled = locking;
            }//buttons locking
        }

        /// <summary>
        /// These values fill the LoRa tab until a slave's configuration is read; the label marks
        /// them as not coming from a device.
        /// </summary>
        private void loraConfDefault()
        {
            loConf.BandWith = 0x1;
            loConf.FixedPkLength = 0x10;
            loConf.FixPkLn_EN = false;
            loConf.Frq = 868250;
            loConf.PreamLength = 12;
            loConf.LowDataRateOpt = false;
            loConf.CRC_DIS = false;
            loConf.Explicit_EN = false;
            loConf.CodingRate = 3;
            loConf.TXpwr = 20;
            loConf.SFactor = 4;
            loConf.Label_device_readed = "Default Config";
        }

        /// <summary>
        /// Only the data-log interval gets a default; the config word and its bits start at zero.
        /// </summary>
        private void sysConf_slave_Default()
        {
            sysConf.dataLogInterval = 20;
        }

        /// <summary>
        /// Rows are numbered 0 to 19 in the bottom list and 0 to 17 in the top list, matching the
        /// 20 and 18 rows the analog read and write handlers expect.
        /// </summary>
        private void analogConf_default()
        {
            int i = 0;
            for (; i < 20; i++)
            {
                AnalogConfItem newicon = new AnalogConfItem(i);
                analogConfList.Add(newicon);
            }
            for (i = 0; i < 18; i++)
            {
                AnalogConfItem newicon = new AnalogConfItem(i);
                analogConfListSlave.Add(newicon);
            }
        }

        /// <summary>
        /// 32 rows numbered 0 to 31, matching the two-per-register layout of the channel-map read
        /// and write.
        /// </summary>
        private void channelMapConf_default()
        {
            int i = 0;
            for (; i < 32; i++)
            {
                ChannelItem newicon = new ChannelItem(i);
                channelMapList.Add(newicon);
            }
        }

        /// <summary>
        /// Brings up the communication window. WPF throws when asked to show a window that has
        /// already been closed, so the catch builds a new CommWindow and shows that one instead.
        /// </summary>
        private void MenConnConfig_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.MainWindow = wComm;
            try
            {
                wComm.Show();
                wComm.Focus();
            }
            catch
            {
                wComm = new CommWindow();
                wComm.Show();
            }
        }

        /// <summary>
        /// Asks for confirmation before opening the file dialog. It then queues a TO_GWs job that
        /// passes the chosen file path in Str_aux to Process_GWs.upload_GW_firmware for each
        /// selected gateway; cancelling the dialog starts nothing.
        /// </summary>
        private void MenuUpload_Firmware_Click(object sender, RoutedEventArgs e)
        {
            if (!show_GWs_confirmation("Upload Firmware", "write to GWs")) return;

            Microsoft.Win32.OpenFileDialog op = new Microsoft.Win32.OpenFileDialog();
            // CreateDirectory does nothing if the folder already exists. Calling it here makes
            // sure the dialog can open in that folder on first use.
            Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + @"GWs_firmware");
            op.InitialDirectory = AppDomain.CurrentDomain.BaseDirectory + @"GWs_firmware";

            Nullable<bool> result = op.ShowDialog();

            if (result == true)
            {
                ProcItem p = new ProcItem("Uploading GW firmware");
                p.Buff = null;
                p.Th_proc = Process_GWs.upload_GW_firmware;
                p.Type = Process_type.TO_GWs;
                p.Str_aux = op.FileName;
                Do_work_selected_GWs(p);
            }
        }

        /// <summary>
        /// No file is chosen here; the job carries only the register address and the routine, and
        /// Process_file.write_file_CBTB works out what to send.
        /// </summary>
        private void MenuUpload_CBTBs_Click(object sender, RoutedEventArgs e)
        {
            if (!show_GWs_confirmation("Upload CBTBs", "write to GWs")) return;

            ProcItem p = new ProcItem("Upload CBTBs");
            p.MbAddr = 0x4C00;
            p.SaveNVM = false;
            p.Completed_proc = null;
            p.Type = Process_type.TO_GWs;
            p.Th_proc = Process_file.write_file_CBTB;
            p.N_regs = 0;
            Do_work_selected_GWs(p);
        }

        /// <summary>
        /// Prepares the GWs_CBTBs folder and its backup subfolder. Str_aux carries the folder path,
        /// and get_CBTB_Completed opens that folder after the job, but only when at least one slave
        /// entry came back.
        /// </summary>
        private void MenuDownload_CBTBs_Click(object sender, RoutedEventArgs e)
        {
            Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + @"GWs_CBTBs");
            Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + @"GWs_CBTBs/backup");
            String str_path = AppDomain.CurrentDomain.BaseDirectory + @"GWs_CBTBs/";


            ProcItem p = new ProcItem("Download CBTBs");
            p.Buff = null;
            p.Str_aux = str_path;
            p.Th_proc = Process_GWs.get_CBTB;
            p.Completed_proc = get_CBTB_Completed;
            p.Type = Process_type.TO_GWs;
            Do_work_selected_GWs(p);
        }

        /// <summary>
        /// Sends the text of ssh_cmd_text_box to every selected gateway as a job, without a
        /// confirmation dialog. Pressing Return in that box instead runs it on the first selected
        /// gateway only, through Execute_SSH_command.
        /// </summary>
        private void Menu_SSH_command_to_SELECTED_GWs_Click(object sender, RoutedEventArgs e)
        {
            ProcItem p = new ProcItem("SSH command to SELECTED GWs");
            p.Buff = null;
            p.Str_aux = ssh_cmd_text_box.Text;
            p.Th_proc = Process_GWs.execute_ssh_command;
            p.Completed_proc = null;
            p.Type = Process_type.TO_GWs;
            Do_work_selected_GWs(p);
        }

        /// <summary>
        /// Runs a fixed process-listing command through the same SSH routine, with AsSudo turned
        /// off.
        /// </summary>
        private void Menu_verify_process_SELECTED_GWs_Click(object sender, RoutedEventArgs e)
        {
            ProcItem p = new ProcItem("'Verify process execution' to SELECTED GWs");
            p.Buff = null;
            p.AsSudo = false;
            p.Str_aux = "ps -A | grep beagle*";
            p.Th_proc = Process_GWs.execute_ssh_command;
            p.Completed_proc = null;
            p.Type = Process_type.TO_GWs;
            Do_work_selected_GWs(p);
        }

        private void Menu_send_service_file_to_SELECTED_GWs_Click(object sender, RoutedEventArgs e)
        {
            ProcItem p = new ProcItem("Service file to SELECTED GWs");
            p.Buff = null;
            p.Th_proc = Process_GWs.upload_service_file;
            p.Completed_proc = null;
            p.Type = Process_type.TO_GWs;
            Do_work_selected_GWs(p);
        }

        /// <summary>
        /// Replaces the gateway list with the contents of a .gws file. Each line must hold exactly
        /// three fields separated by single spaces: address, user and password. A blank line, a
        /// doubled space or a field holding a space gives another field count, and that line is
        /// logged in red and skipped. Ids come from the current count, so a skipped line leaves no
        /// gap in them. The file path is stored in every item for the reload in workCompleted.
        /// </summary>
        private void MenuFileLoad_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog op = new Microsoft.Win32.OpenFileDialog();
            Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + @"GWs_list");
            op.InitialDirectory = AppDomain.CurrentDomain.BaseDirectory + @"GWs_list";
            op.DefaultExt = ".gws";
            op.Filter = "GWs Files (*.gws)|*.gws";

            Nullable<bool> result = op.ShowDialog();

            if (result == true)
            {
                string filename = System.IO.Path.GetFileNameWithoutExtension(op.FileName);
                Title = "Multi GateWay Control : " + filename;
                // The list is cleared before reading, so a file with no valid lines leaves it
                // empty.
                GwLinkedList.Clear();
                string filename_path = op.FileName; //<-- I need this to have the file path saved in the GW data
                string line;
                System.IO.StreamReader sr = System.IO.File.OpenText(filename_path);
                try
                {
                    List<string> aux_list = new List<string>();
                    while ((line = sr.ReadLine()) != null)
                    {
                        aux_list = line.Split(' ').ToList();
                        if (aux_list.Count == 3)
                        {
                            GWitem newicon = new GWitem(aux_list[0], aux_list[1], aux_list[2], GwLinkedList.Count + 1, filename_path);
                            GwLinkedList.Add(newicon);
                        }
                        else
                        {
                            addToLog("Fail to get info form line: " + line, Brushes.Red);
                        }
                    }
                    addToLog("File " + filename + " loaded!", Brushes.Blue);
                }
                finally { if (sr != null) sr.Dispose(); }
                // All loaded gateways start out selected, so the next gateway job targets all of
                // them.
                list_GWs.SelectAll();
            }
        }
        //save file
        private void MenuFileSave_Click(object sender, RoutedEventArgs e)
        {
            // Writes the list back in the same three-field format MenuFileLoad_Click reads, one
            // gateway per line. It also points each item's GWs_list_file at the new file, so the
            // IP-write reload in workCompleted reads the saved copy.
            Microsoft.Win32.SaveFileDialog op = new Microsoft.Win32.SaveFileDialog();
            Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + @"GWs_list");
            op.InitialDirectory = AppDomain.CurrentDomain.BaseDirectory + @"GWs_list";
            op.DefaultExt = ".gws";
            op.Filter = "GWs Files (*.gws)|*.gws";

            Nullable<bool> result = op.ShowDialog();
            if (result == true)
            {
                string aux = op.FileName;
                using (StreamWriter file_content = System.IO.File.CreateText(aux))
                {
                    foreach (GWitem gw_item in main.GwLinkedList)
                    {
                        file_content.Write(gw_item.ip_addr + " " + gw_item.user + " " + gw_item.pass + "\n");
                        gw_item.GWs_list_file = aux;
                    }
                }
            }
        }

        private void MenuFileExit_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Each single-slave read passes an update address, the read address and a register count,
        /// and the count has to match what read_one_slave_Completed decodes for that address. Here
        /// it is 10 registers: two for rawBits, preamble, fixed length, two for frequency and four
        /// for the LoRa ID.
        /// </summary>
        public void Read_ONE_slave_click(Object sender, RoutedEventArgs e)
        {
            Do_work_ONE_SLAVEs(0x7F02, MBaddr.SLV_LORA_CONFIG, 0xA, "Read Slave Lora conf", Process_slaves.Read_ONE_slave);
        }

        public void Read_SYS_slave_click(Object sender, RoutedEventArgs e)
        {
            // 14 registers: the config word with zLimit in two, the data-log interval in two, then
            // eight for the 16-byte user key and two for the 4-byte device type.
            Do_work_ONE_SLAVEs(MBaddr.SLV_UPDATE_SYS_CFG, MBaddr.SLV_SYS_CONFIG, 0xE, "Read Slave Sys conf", Process_slaves.Read_ONE_slave);
        }

        public void Read_holding_slave_click(Object sender, RoutedEventArgs e)
        {
            // 19 (0x13) registers: status bits, temperature, voltage, one register that is not
            // decoded, then the per-channel currents packed two per register from index 4.
            Do_work_ONE_SLAVEs(0x7F07, MBaddr.SLV_REG_HOLDING, 0x13, "Read Slave Holding Registers", Process_slaves.Read_ONE_slave);
        }

        public void Read_HVconf_slave_click(Object sender, RoutedEventArgs e)
        {
            // Six registers holding three floats, K, offset and threshold, at two registers each.
            Do_work_ONE_SLAVEs(0x7F07, MBaddr.SLV_REG_CFG_HV, 0x6, "Read Slave HV conf", Process_slaves.Read_ONE_slave);
        }

        public void Read_CHANNEL_MAP_click(Object sender, RoutedEventArgs e)
        {
            // 16 registers carrying the 32 channel numbers, one byte each.
            Do_work_ONE_SLAVEs(MBaddr.SLV_UPDATE_REG_CFG_MUX_CHANNELS, MBaddr.SLV_REG_CFG_MUX_CHANNELS, 0x10, "Read channel map conf", Process_slaves.Read_ONE_slave);
        }

        public void Read_ANALOG_BOTTOM_ONE_slave_click(Object sender, RoutedEventArgs e)
        {
            // 5 * 4 * 6 = 120 registers: 20 bottom channels of three floats, two registers per
            // float.
            Do_work_ONE_SLAVEs(MBaddr.SLV_UPDATE_REG_CFG_ANALOG_IN, MBaddr.SLV_REG_CFG_ANALOGIN, 5 * 4 * 6, "Read Analog Bottom conf", Process_slaves.Read_ONE_slave);
        }

        public void Read_ANALOG_TOP_ONE_slave_click(Object sender, RoutedEventArgs e)
        {
            // 0x6C = 108 registers: 18 top rows of three floats, two registers each.
            Do_work_ONE_SLAVEs(MBaddr.SLV_UPDATE_REG_CFG_ANALOG_IN_SLV, MBaddr.SLV_REG_CFG_ANALOGIN_TOP, 0x6C, "Read Analog Top conf", Process_slaves.Read_ONE_slave);
        }

        /// <summary>
        /// Multi-slave reads hand the work to Process_slaves.Read_SELECTED_slaves and attach no
        /// completion handler of their own, so only workCompleted runs when the job ends.
        /// </summary>
        private void Read_SYS_SELECTED_slave_click(object sender, RoutedEventArgs e)//slavesSYS
        {
            if (!show_slaves_confirmation("Read Sys Conf", "Sys Conf")) return;  //pregunta de si lo quieres hacer

            ProcItem p = new ProcItem("SysConf From selected");
            // 14 registers, the same block that Read_SYS_slave_click reads from a single slave.
            p.N_regs = 14;
            p.MbAddr = MBaddr.SLV_SYS_CONFIG;
            p.Th_proc = Process_slaves.Read_SELECTED_slaves;
            p.SaveNVM = false;
            p.Type = Process_type.TO_SELECTED_SLAVES;
            Do_work_selected_GWs(p);
        }

        private void Read_LORA_RUN_SELECTED_slave_click(object sender, RoutedEventArgs e)
        {
            if (!show_slaves_confirmation("Read LoRa RUN", "LoRa Run")) return;  //pregunta de si lo quieres hacer

            ProcItem p = new ProcItem("LoRa run params From selected");
            p.N_regs = 2;
            p.MbAddr = MBaddr.SLV_LORA_RUN;
            p.Th_proc = Process_slaves.Read_SELECTED_slaves;
            p.SaveNVM = false;
            p.Type = Process_type.TO_SELECTED_SLAVES;
            Do_work_selected_GWs(p);
        }

        private void Read_VERSION_SELECTED_slave_click(object sender, RoutedEventArgs e)
        {
            if (!show_slaves_confirmation("Read SSX Version", "SSX Version")) return;  //pregunta de si lo quieres hacer

            ProcItem p = new ProcItem("SSX Version From selected");
            p.N_regs = 18;
            p.MbAddr = MBaddr.SLV_VERSION;
            p.Th_proc = Process_slaves.Read_SELECTED_slaves;
            p.SaveNVM = false;
            p.Type = Process_type.TO_SELECTED_SLAVES;
            Do_work_selected_GWs(p);
        }

        private void Read_HV_SELECTED_slave_click(object sender, RoutedEventArgs e)
        {
            if (!show_slaves_confirmation("Read SSX HV", "SSX HV")) return;  //pregunta de si lo quieres hacer

            ProcItem p = new ProcItem("SSX HV_conf From selected");
            // Six registers, the three HV floats.
            p.N_regs = 6;
            p.MbAddr = MBaddr.SLV_REG_CFG_HV;
            p.Th_proc = Process_slaves.Read_SELECTED_slaves;
            p.SaveNVM = false;
            p.Type = Process_type.TO_SELECTED_SLAVES;
            Do_work_selected_GWs(p);
        }

        /// <summary>
        /// Takes the clicked element's DataContext, so a double-click on blank space or a header
        /// gives no GWitem and is ignored. Both slave lists show the chosen gateway's collection.
        /// Later slave jobs target this gateway no matter which rows of list_GWs are selected.
        /// </summary>
        private void list_GWs_DoubleClick(Object sender, MouseButtonEventArgs e)
        {
            GWitem gw = ((FrameworkElement)e.OriginalSource).DataContext as GWitem;
            if (gw != null)
            {
                listCBs.ItemsSource = gw.cbLinkedList;
                listCBs2.ItemsSource = gw.cbLinkedList;
                devices_tab.Header = "GW " + gw.Id + ": " + gw.ip_addr;
                gw_in_devices_list = gw;
            }
        }

        /// <summary>
        /// The selection is copied into a list first, because each Remove changes
        /// list_GWs.SelectedItems while it would still be enumerated. The remaining items keep
        /// their Ids.
        /// </summary>
        private void delete_GW_click(object sender, RoutedEventArgs e)
        {
            if (show_GWs_confirmation(" GWs will be deleted!\n\n", "Delete GWs"))
            {
                foreach (GWitem item in list_GWs.SelectedItems.Cast<GWitem>().ToList())
                {
                    GwLinkedList.Remove(item);
                }
            }
        }

        //viene de los listview handlers
        public void addToLog(string s, object value)
        {

            if (s != null)
            {
                if (checkDebugLog.IsChecked.Value || value != Brushes.Orange)
                {
                    TextRange tr = new TextRange(textBoxLog.Document.ContentEnd, textBoxLog.Document.ContentEnd);
                    // Uses UtcNow, so the stamp is the UTC time of day, for example 14:03:07,250;
                    // the trailing \r starts a new line.
                    tr.Text = System.DateTime.UtcNow.TimeOfDay.ToString("hh':'mm':'ss','fff") + " " + s + "\r";
                    tr.ApplyPropertyValue(TextElement.ForegroundProperty, value);
                    textBoxLog.ScrollToEnd();
                }

                if (value == Brushes.Red)
                    log.Error(s);
                else if (value == Brushes.Orange)
                {
                    if (checkDebugLog.IsChecked.Value)
                        log.Debug(s);
                }
                else
                    log.Info(s);

            }
        }
        /// <summary>
        /// Writes one SSH exchange to the SSH log: a bold user@ip &gt; command line, any stderr
        /// text in bold red, then the response in normal black followed by a blank line. Nothing is
        /// written when the command or the response is null.
        /// </summary>
        public void addToSSH(string user, string ip, string s_command, string s_err, string s_response)
        {

            if (s_command != null && s_response != null)
            {
                TextRange tr = new TextRange(textBoxSsh.Document.ContentEnd, textBoxSsh.Document.ContentEnd);
                tr.Text = user + "@" + ip + " > " + s_command + "\n";
                tr.ApplyPropertyValue(TextElement.FontWeightProperty, FontWeights.Bold);
                textBoxSsh.ScrollToEnd();
                if (s_err != null)
                {
                    tr = new TextRange(textBoxSsh.Document.ContentEnd, textBoxSsh.Document.ContentEnd);
                    tr.Text = s_err.Replace("\n", "\r");
                    tr.ApplyPropertyValue(TextElement.ForegroundProperty, Brushes.Red);
                    tr.ApplyPropertyValue(TextElement.FontWeightProperty, FontWeights.Bold);
                }
                tr = new TextRange(textBoxSsh.Document.ContentEnd, textBoxSsh.Document.ContentEnd);
                s_response.Replace("\n", "");
                string s = s_response + "\n\n";
                tr.Text = s.Replace("\n", "\r");
                tr.ApplyPropertyValue(TextElement.ForegroundProperty, Brushes.Black);
                tr.ApplyPropertyValue(TextElement.FontWeightProperty, FontWeights.Normal);
                textBoxSsh.ScrollToEnd();
            }
        }

        /// <summary>
        /// Reads the five gateway configuration registers, the same block
        /// ButtGW_sys_config_Write_Click writes.
        /// </summary>
        private void butt_read_GWs_sys_Click(object sender, RoutedEventArgs e)
        {
            ProcItem p = new ProcItem("Read GW sysConfig");
            p.MbAddr = MBaddr.REG_GW_CFG;
            p.Type = Process_type.TO_GWs;
            p.Th_proc = Process_GWs.read_from_GW;
            p.N_regs = 5;
            Do_work_selected_GWs(p); //Process_GWs.read_from_GW
        }

        /// <summary>
        /// One register holds the firmware version.
        /// </summary>
        private void butt_version_Click(object sender, RoutedEventArgs e)
        {
            ProcItem p = new ProcItem("Read GW firmware version");
            p.MbAddr = MBaddr.REG_VERSION;
            p.N_regs = 1;
            p.Th_proc = Process_GWs.read_from_GW;
            p.Type = Process_type.TO_GWs;
            Do_work_selected_GWs(p); //Process_GWs.read_from_GW
        }

        /// <summary>
        /// The zone-time write packs two characters per register, so 40 registers leave room for 80
        /// characters.
        /// </summary>
        private void buttonReadZoneTime_Click(object sender, RoutedEventArgs e)
        {
            ProcItem p = new ProcItem("Read Zone Time");
            p.MbAddr = MBaddr.REG_GW_TIME_ZONE_PRESENT;
            p.N_regs = 40;
            p.Th_proc = Process_GWs.read_from_GW;
            p.Type = Process_type.TO_GWs;
            Do_work_selected_GWs(p); //Process_GWs.read_from_GW
        }

        /// <summary>
        /// Six registers in the order buttonWriteTime_Click writes them: day, month, year, hour,
        /// minute, second.
        /// </summary>
        public void buttonReadTime_Click(object sender, RoutedEventArgs e)
        {
            ProcItem p = new ProcItem("Read GW Date/Time");
            p.MbAddr = MBaddr.REG_GW_DATE_TIME;
            p.N_regs = 6;
            p.Th_proc = Process_GWs.read_from_GW;
            p.Type = Process_type.TO_GWs;
            Do_work_selected_GWs(p); //Process_GWs.read_from_GW
        }

        /// <summary>
        /// Six registers: address, netmask and gateway, two octets per register, packed as
        /// ButtGWCommSettWrite_Click does it.
        /// </summary>
        private void ButtGWCommSettRead_Click (object sender, RoutedEventArgs e)
        {
            ProcItem p = new ProcItem("Read IP config");
            p.MbAddr = MBaddr.REG_GW_IP_CFG;
            p.N_regs = 6;
            p.Th_proc = Process_GWs.read_from_GW;
            p.Type = Process_type.TO_GWs;
            Do_work_selected_GWs(p); //Process_GWs.read_from_GW
        }

        /// <summary>
        /// 40 registers for the NTP server name, the same size as the zone-time read.
        /// </summary>
        private void ButtGW_NTP_server_Read_Click(object sender, RoutedEventArgs e)
        {
            ProcItem p = new ProcItem("Read NTP server");
            p.MbAddr = MBaddr.REG_GW_NTP_SERVER;
            p.N_regs = 40;
            p.Th_proc = Process_GWs.read_from_GW;
            p.Type = Process_type.TO_GWs;
            Do_work_selected_GWs(p); //Process_GWs.read_from_GW
        }

        /// <summary>
        /// Writes the zone name chosen in combo_zone_time, which get_ZT_list_Completed fills, to
        /// every selected gateway. The text is packed two characters per register, and the count is
        /// the length rounded up: a 7-character name such as Etc/UTC gives 7 / 2 + 7 % 2 = 4
        /// registers, the length of the buffer CharArrayToUshortArray returns.
        /// </summary>
        private void buttonWriteZoneTime_Click(object sender, RoutedEventArgs e)
        {
            if (list_GWs.SelectedItems.Count == 0)
            {
                MessageBox.Show(this, "Please select some GW.", "Slaves confirmation", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            if (combo_zone_time.SelectedItem == null)
            {
                Xceed.Wpf.Toolkit.MessageBox.Show(this, " Please select ZoneTime to the remote device", "ZoneTime selection", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            
            string new_zone_d_t = combo_zone_time.SelectedItem.ToString();
            int widht = (combo_zone_time.SelectedItem.ToString().Length);
            if (!show_GWs_confirmation(new_zone_d_t, "ZoneTime to GWs")) return;

            ProcItem p = new ProcItem("ZoneTime_to_GW");
            p.Buff = new ushort[widht];
            p.MbAddr = MBaddr.REG_GW_TIME_ZONE_PRESENT;
            p.N_regs = (ushort)(widht / 2 + (widht % 2));
            p.Th_proc = Process_GWs.write_to_GW;
            p.Type = Process_type.TO_GWs;
            // The packing keeps only the low byte of each character.
            p.Buff = Utils.CharArrayToUshortArray(new_zone_d_t.ToCharArray());
            p.Name = "ZoneTime_to_GW";
            Do_work_selected_GWs(p);
        }

        /// <summary>
        /// Uses the same packing as the zone-time write, applied to CommSettings_GW.ntp_server.
        /// </summary>
        private void ButtGW_NTP_server_Write_Click(object sender, RoutedEventArgs e)
        {
            if (list_GWs.SelectedItems.Count == 0)
            {
                MessageBox.Show(this, "Please select some GW.", "Slaves confirmation", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            // An empty or null name becomes a single space, so at least one register (1 / 2 + 1 %
            // 2 = 1) is written. The bound property changes too, so the box shows the space.
            if (CommSettings_GW.ntp_server == null || CommSettings_GW.ntp_server=="")
            {
                CommSettings_GW.ntp_server = " ";
            }
            string new_ntp = CommSettings_GW.ntp_server;
            
            int widht = CommSettings_GW.ntp_server.Length;
            if (!show_GWs_confirmation(new_ntp, "NTP server to GWs")) return;

            ProcItem p = new ProcItem("NTP_server_to_GW");
            p.Buff = new ushort[widht];
            p.MbAddr = MBaddr.REG_GW_NTP_SERVER;
            p.N_regs = (ushort)(widht / 2 + (widht % 2));
            p.Th_proc = Process_GWs.write_to_GW;
            p.Type = Process_type.TO_GWs;
            p.Buff = Utils.CharArrayToUshortArray(new_ntp.ToCharArray());         
            p.Name = "NTP_server_to_GW";
            Do_work_selected_GWs(p);
        }

        /// <summary>
        /// Writes five registers at REG_GW_CFG in the layout butt_read_GWs_sys_Click reads: mode, a
        /// zero, data-log interval, config-mode timeout and LoRa fail count.
        /// GW_view_IP_config_click fills these fields, mapping the mode text Config to 1 and
        /// anything else to 0.
        /// </summary>
        private void ButtGW_sys_config_Write_Click(object sender, RoutedEventArgs e)
        {
            if (list_GWs.SelectedItems.Count == 0)
            {
                MessageBox.Show(this, "Please select some GW.", "Slaves confirmation", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }
            if (!show_GWs_confirmation("Mode: " + CommSettings_GW.sysMode.ToString() + ", DlogInterval: " + CommSettings_GW.sysDLogInterval.ToString(), "Sys config to GWs")) return;

            ProcItem p = new ProcItem("Sys_config_to_GWs");
            p.Buff = new ushort[5];
            p.MbAddr = MBaddr.REG_GW_CFG;
            p.N_regs = 5;
            p.Th_proc = Process_GWs.write_to_GW;
            p.Type = Process_type.TO_GWs;
            p.Buff[0] = (ushort)CommSettings_GW.sysMode;
            p.Buff[1] = 0;
            p.Buff[2] = (ushort)CommSettings_GW.sysDLogInterval;
            p.Buff[3] = (ushort)CommSettings_GW.sysTimeOutCfgMode;
            p.Buff[4] = (ushort)CommSettings_GW.sysNloraFail;
            Do_work_selected_GWs(p);
        }

        /// <summary>
        /// Writes the picker's time as six registers in the order day, month, year, hour, minute,
        /// second. DateTime.Parse reads the picker text with the current culture.
        /// </summary>
        private void buttonWriteTime_Click(object sender, RoutedEventArgs e)
        {
            if (list_GWs.SelectedItems.Count == 0)
            {
                MessageBox.Show(this, "Please select some GW.", "Slaves confirmation", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            if ((RemoteDateTimePicker.Text) == null)
            {
                Xceed.Wpf.Toolkit.MessageBox.Show(this, " Please select time and date to the remote device", "Date selection", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            if (!show_GWs_confirmation(RemoteDateTimePicker.Text, "DateTime to GWs")) return;

            ProcItem p = new ProcItem("dateTieme_to_GW");
            p.Buff = new ushort[6];
            p.MbAddr = MBaddr.REG_GW_DATE_TIME;
            p.N_regs = 6;
            p.Th_proc = Process_GWs.write_to_GW;
            p.Type = Process_type.TO_GWs;
            DateTime new_date = DateTime.Parse(RemoteDateTimePicker.Text);

            p.Buff[0] = (ushort)new_date.Day;
            p.Buff[1] = (ushort)new_date.Month;
            p.Buff[2] = (ushort)new_date.Year;
            p.Buff[3] = (ushort)new_date.Hour;
            p.Buff[4] = (ushort)new_date.Minute;
            p.Buff[5] = (ushort)new_date.Second;

            p.Name = "dateTieme_to_GW";
            Do_work_selected_GWs(p);
        }

        /// <summary>
        /// Only one gateway may be selected, because every target of the job would get the same
        /// address, netmask and gateway.
        /// </summary>
        private void ButtGWCommSettWrite_Click(object sender, RoutedEventArgs e)
        {
          if (list_GWs.SelectedItems.Count == 0)
            {
                MessageBox.Show(this, "Please select some GW.", "Write Ip Config", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }
            if (list_GWs.SelectedItems.Count > 1)
            {
                MessageBox.Show(this, "Please select only ONE GW.", "Write Ip Config", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }
            if (!show_GWs_confirmation(CommSettings_GW.ipAddr0.ToString() + "." + CommSettings_GW.ipAddr1.ToString() + "." + CommSettings_GW.ipAddr2.ToString() + "." + CommSettings_GW.ipAddr3.ToString(), "IP config to GWs")) return;

            ProcItem p = new ProcItem("IP_config_to_GW");
            p.Buff = new ushort[6];
            p.MbAddr = MBaddr.REG_GW_IP_CFG;
            p.N_regs = 6;
            p.Th_proc = Process_GWs.write_to_GW;
            p.Type = Process_type.TO_GWs;
            p.Name = "IP_config_to_GW";

            // Each register holds two octets, with the lower-numbered octet in the low byte:
            // ipAddr0 = 1 and ipAddr1 = 2 give (2 << 8) | 1 = 0x0201.
            System.UInt32 i = 0;
            //byte0 tiene la dir más baja y byteN tiene la dir mas alta
            //es decir en los registros modbus el byte0 corresponde al más significativo y eso hay que tenerlo en cuenta al enviar el ip 
            p.Buff[i++] = (ushort)((CommSettings_GW.ipAddr1 << 8) | CommSettings_GW.ipAddr0);
            p.Buff[i++] = (ushort)((CommSettings_GW.ipAddr3 << 8) | CommSettings_GW.ipAddr2);
            p.Buff[i++] = (ushort)((CommSettings_GW.netmask1 << 8) | CommSettings_GW.netmask0);
            p.Buff[i++] = (ushort)((CommSettings_GW.netmask3 << 8) | CommSettings_GW.netmask2);
            p.Buff[i++] = (ushort)((CommSettings_GW.gateway1 << 8) | CommSettings_GW.gateway0);
            p.Buff[i++] = (ushort)((CommSettings_GW.gateway3 << 8) | CommSettings_GW.gateway2);
            Do_work_selected_GWs(p);
        }

        /// <summary>
        /// Sends a one-register command picked by its index in combo_gw_cmd. Indexes with no case
        /// (2, 5, 7, 9 and any above 11) start no job, and neither does an empty selection, which
        /// also skips the confirmation.
        /// </summary>
        private void Butt_send_GW_CMD_Click(object sender, RoutedEventArgs e)
        {
            if (list_GWs.SelectedItems.Count == 0)
            {
                MessageBox.Show(this, "Please select some GW.", "Slaves confirmation", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }
            if (combo_gw_cmd.SelectedItem != null)
            {
                if (!show_GWs_confirmation(((Label)combo_gw_cmd.SelectedItem).Content.ToString(), "CMD to GWs")) return;
            }
            ProcItem p = new ProcItem("GW command");
            p.Buff = new ushort[1];
            // Starting address; reset_GW (index 8) is the only case that keeps it, and every other
            // case sets its own register.
            p.MbAddr = 0x4c00;
            p.N_regs = 1;
            p.Th_proc = Process_GWs.write_to_GW;
            p.Type = Process_type.TO_GWs;

            switch (combo_gw_cmd.SelectedIndex)
            {
                case 0:
                    p.Name = "sntp ON";
                    p.MbAddr = MBaddr.REG_GW_SNTP_ENABLED;
                    p.Buff[0] = 1;
                    Do_work_selected_GWs(p);
                    break;

                case 1:
                    p.Name = "sntp OFF";
                    p.MbAddr = MBaddr.REG_GW_SNTP_ENABLED;
                    p.Buff[0] = 0;
                    Do_work_selected_GWs(p);
                    break;

                // Indexes 3 and 4 write 0 or 1 into the first configuration register, the same
                // mode value GW_view_IP_config_click derives from the mode text.
                case 3:
                    p.Name = "DataLog Mode";
                    p.MbAddr = MBaddr.REG_GW_CFG;
                    p.Buff[0] = 0;
                    Do_work_selected_GWs(p);
                    break;

                case 4:
                    p.Name = "Config Mode";
                    p.MbAddr = MBaddr.REG_GW_CFG;
                    p.Buff[0] = 1;
                    Do_work_selected_GWs(p);
                    break;

                case 6:
                    p.Name = "save_GW_NVM";
                    p.MbAddr = MBaddr.REG_GW_CMD;
                    p.Buff[0] = 1;
                    Do_work_selected_GWs(p);
                    break;

                case 8:
                    p.Name = "reset_GW";
                    p.Buff[0] = MBaddr.CMD_RESET;
                    Do_work_selected_GWs(p);
                    break;

                case 10:
                    p.Name = "SSH as root";
                    p.MbAddr = MBaddr.REG_GW_CMD;
                    p.Buff[0] = 0x4;
                    Do_work_selected_GWs(p);
                    break;

                case 11:
                    p.Name = "Set root Passwd";
                    p.MbAddr = MBaddr.REG_GW_CMD;
                    p.Buff[0] = 0x5;
                    Do_work_selected_GWs(p);
                    break;

            }
        }

        /// <summary>
        /// When a command is selected, this requires a gateway chosen by double-click and confirms
        /// against the selected slaves. The job goes to those slaves of gw_in_devices_list.
        /// </summary>
        private void Butt_send_SSX_CMD_Click(object sender, RoutedEventArgs e)
        {
            if (combo_ssx_cmd.SelectedItem != null)
            {
                if (gw_in_devices_list == null)
                {
                    MessageBox.Show(this, "Please select some SSX.", "Slaves confirmation", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }
                if (!show_slaves_confirmation(((Label)combo_ssx_cmd.SelectedItem).Content.ToString(), "GW "+ gw_in_devices_list.Id + ". CMD to SSX selection")) return;
            }
            prepare_send_SSX_CMD_Click(Process_type.TO_SELECTED_SLAVES);
        }

        /// <summary>
        /// Targets every slave of every selected gateway, so the confirmation lists gateways rather
        /// than slaves.
        /// </summary>
        private void Butt_send_ALL_SSX_CMD_Click(object sender, RoutedEventArgs e)
        {
            if (combo_ssx_cmd.SelectedItem != null)
            {
                if (!show_GWs_confirmation("ALL SSX! Send Command", "Send cmd to ALL SSX!")) return;
            }
            prepare_send_SSX_CMD_Click(Process_type.TO_ALL_SLAVES);
        }
        /// <summary>
        /// Builds a two-register command at SLV_CMD: the command code, then an argument. Indexes
        /// with no case start no job, and an exception while building is logged rather than thrown.
        /// </summary>
        private void prepare_send_SSX_CMD_Click(String p_type)
        {
            try
            {
                ProcItem p = new ProcItem("");
                p.Buff = new ushort[2];
                p.MbAddr = MBaddr.SLV_CMD;
                p.Th_proc = Process_slaves.Write_SELECTED_slaves;
                p.Type = p_type;
                switch (combo_ssx_cmd.SelectedIndex)
                {
                    // The three zero commands differ only in the argument word: 3, 2 or 1, for
                    // both sides, top or bottom as the case names say.
                    case 0:
                        p.Name = "Zero Botton&Top";
                        p.Buff[0] = MBaddr.CMD_ZERO;
                        p.Buff[1] = 0x3;
                        Do_work_selected_GWs(p);
                        break;
                    case 1:
                        p.Name = "Zero Top";
                        p.Buff[0] = MBaddr.CMD_ZERO;
                        p.Buff[1] = 0x2;
                        Do_work_selected_GWs(p);
                        break;
                        
                    case 2:
                        p.Name = "Zero Bottom";
                        p.Buff[0] = MBaddr.CMD_ZERO;
                        p.Buff[1] = 0x1;
                        Do_work_selected_GWs(p);
                        break;
                    case 4:
                        p.Name = "saveNVM_ssx";
                        p.Buff[0] = MBaddr.CMD_SAVE_CONFIG_NVM;
                        p.Buff[1] = 0x1;
                        Do_work_selected_GWs(p);
                        break;

                    case 6:
                        p.Name = "Reset_ssx";
                        p.Buff[0] = MBaddr.CMD_RESET;
                        p.Buff[1] = 0x3;
                        Do_work_selected_GWs(p);
                        break;
                }

            }
            catch (Exception erro)
            {
                addToLog("Butt_send_SSX_CMD_Click() error: " + erro.Message, Brushes.Red);
            }
        }

        /// <summary>
        /// Starts Process_scan.Scan_slaves for the given target type; the debug log records which
        /// type was used.
        /// </summary>
        private void prepare_scan_SSX_CMD_Click(String p_type)
        {
            ProcItem p = new ProcItem("LoRa scan SSX");
            p.Th_proc = Process_scan.Scan_slaves;
            p.Type = p_type;
            addToLog("prepare_scan_SSX_CMD_Click() Type: " + p_type, Brushes.Orange);
            Do_work_selected_GWs(p);
        }

        private void Butt_scan_SSX_CMD_Click(object sender, RoutedEventArgs e)
        {
            if (!show_slaves_confirmation("LoRa scan", "LoRa scan to selected SSX")) return;
            prepare_scan_SSX_CMD_Click(Process_type.TO_SELECTED_SLAVES);
        }

        private void Butt_scan_ALL_SSX_CMD_Click(object sender, RoutedEventArgs e)
        {
            if (!show_GWs_confirmation("ALL SSX! LoRa scan", "LoRa scan to ALL SSX!")) return;
            prepare_scan_SSX_CMD_Click(Process_type.TO_ALL_SLAVES);
        }

        /// <summary>
        /// Collects the time zone names from the gateways; get_ZT_list_Completed then refills
        /// combo_zone_time from the job result.
        /// </summary>
        private void buttonUpdateTimeZoneList_Click(object sender, RoutedEventArgs e)
        {
            ProcItem p = new ProcItem("Getting TimeZone List");
            p.Buff = null;
            p.Th_proc = Process_GWs.get_timeZoneList;
            p.Completed_proc = get_ZT_list_Completed;
            p.Type = Process_type.TO_GWs;
            Do_work_selected_GWs(p);
        }

        /// <summary>
        /// Same routine as the Download CBTBs menu, but Str_aux is null, so get_CBTB_Completed
        /// refreshes the slave lists without opening a folder.
        /// </summary>
        private void butt_get_CBTBs_Click(object sender, RoutedEventArgs e)
        {
            ProcItem p = new ProcItem("Getting CBTBs");
            p.Buff = null;
            p.Str_aux = null;
            p.Th_proc = Process_GWs.get_CBTB;
            p.Completed_proc = get_CBTB_Completed;
            p.Type = Process_type.TO_GWs;
            Do_work_selected_GWs(p);
        }        
        
        /// <summary>
        /// Reads slave holding registers through Process_GWs.get_holding_values; no completion
        /// handler runs besides workCompleted.
        /// </summary>
        private void butt_get_slaves_holding_Click(object sender, RoutedEventArgs e)
        {
            ProcItem p = new ProcItem("Getting slaves holding registers");
            p.Buff = null;
            p.Th_proc = Process_GWs.get_holding_values;
            p.Type = Process_type.TO_GWs;
            Do_work_selected_GWs(p);
        }

        /// <summary>
        /// Writes the first six of the ten LoRa registers that Read_ONE_slave_click reads: rawBits
        /// low and high words, preamble, fixed length, then frequency low and high words. The LoRa
        /// ID is not written. Frq 0x0001_2345 becomes 0x2345 followed by 0x0001. This is the only
        /// write in this window that sets SaveNVM to true.
        /// </summary>
        private void butt_write_lora_conf_to_selecteds_Click(object sender, RoutedEventArgs e)
        {
            if (!show_slaves_confirmation("Write LoRa conf", "Lora Conf")) return;

            ProcItem p = new ProcItem("LoraConf to selected");
            p.Buff = new ushort[6];
            p.MbAddr = MBaddr.SLV_LORA_CONFIG;
            p.Th_proc = Process_slaves.Write_SELECTED_slaves;
            p.SaveNVM = true;
            p.Type = Process_type.TO_SELECTED_SLAVES;
            p.Buff[0] = (ushort)(loConf.rawBits & 0xffff);
            p.Buff[1] = (ushort)(loConf.rawBits >> 16);
            p.Buff[2] = loConf.PreamLength;
            p.Buff[3] = loConf.FixedPkLength;
            p.Buff[4] = (ushort)(loConf.Frq & 0xffff);
            p.Buff[5] = (ushort)(loConf.Frq >> 16);
            Do_work_selected_GWs(p);
        }

        /// <summary>
        /// Packs four registers: the low 16 bits of config, then a register whose low byte is
        /// config bits 16 to 23 and whose high byte is zLimit, then the data-log interval as low
        /// and high words. Config 0x0003_0005 with zLimit 0x10 gives 0x0005 and 0x1003. The user
        /// key and the device type are not written.
        /// </summary>
        private void butt_sys_conf_to_selecteds_Click(object sender, RoutedEventArgs e)
        {
            if (!show_slaves_confirmation("Write Sys conf", "Sys Conf")) return;  //pregunta de si lo quieres hacer

            ProcItem p = new ProcItem("SysConf to selected");
            p.Buff = new ushort[4];
            p.MbAddr = MBaddr.SLV_SYS_CONFIG;
            p.Th_proc = Process_slaves.Write_SELECTED_slaves;
            p.SaveNVM = false;
            p.Type = Process_type.TO_SELECTED_SLAVES;
            p.Buff[0] = (ushort)(sysConf.config);
            p.Buff[1] = (ushort)((sysConf.config >> 16) & 0xff);
            p.Buff[1] |= (ushort)((sysConf.zLimit & 0xff) << 8);
            p.Buff[2] = (ushort)(sysConf.dataLogInterval);
            p.Buff[3] = (ushort)(sysConf.dataLogInterval >> 16);
            Do_work_selected_GWs(p);
        }

        /// <summary>
        /// The row button's text picks the action. Cancel asks the job's worker to stop, which
        /// backgroundWorker1_DoWork picks up in its polling loop; Delete removes the row. The text
        /// switches to Delete when the polling loop handles a cancel and when workCompleted
        /// finishes a job.
        /// </summary>
        private void butt_cancel_work_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            ProcItem proc = button.DataContext as ProcItem;

            if (button.Content.ToString() == Butt_content.CANCEL)
            {
                proc.Worker.CancelAsync();
            }

            else if (button.Content.ToString() == Butt_content.DELETE)
            {
                ProcLinkedList.Remove(proc);
            }
        }

        /// <summary>
        /// The index steps back after a removal, so the item that slides into the freed slot is
        /// still checked.
        /// </summary>
        private void Menu_delete_all_finished_click(object sender, RoutedEventArgs e)
        {
            for (int i = 0; i < ProcLinkedList.Count; i++)
            {
                ProcItem aux = ProcLinkedList[i];
                if (aux.State == Process_state.FINISH)
                {
                    ProcLinkedList.Remove(aux);
                    i--;
                }
            }
        }

        //analogBottom
        private void butt_ANALOG_to_selecteds_Click(object sender, RoutedEventArgs e)
        {
            // Packs K, offset and nMean of each bottom row as floats of two registers each, so 20
            // rows give 20 * 6 = 120 registers, the count the bottom read uses. th is the running
            // write index that floatToUshorts advances.
            if (!show_slaves_confirmation("Write Analog Bottom conf", "Analog Conf")) return;

            ProcItem p = new ProcItem("Analog BOTTOM to selected");
            p.analogConfList = analogConfList;
            p.Buff = new ushort[analogConfList.Count * 6];     //3 floats * 2 regs per channel
            p.MbAddr = MBaddr.SLV_REG_CFG_ANALOGIN;
            p.Th_proc = Process_slaves.Write_SELECTED_slaves;
            p.Type = Process_type.TO_SELECTED_SLAVES;

            ushort th = 0;
            for (int a = 0; a < analogConfList.Count; a++)
            {
                Utils.floatToUshorts(p.Buff, ref th, analogConfList[a].K);
                Utils.floatToUshorts(p.Buff, ref th, analogConfList[a].offset);
                Utils.floatToUshorts(p.Buff, ref th, analogConfList[a].nMean);
            }
            Do_work_selected_GWs(p);
        }

        private void butt_ANALOG_TOP_to_selecteds_Click(object sender, RoutedEventArgs e)
        {
            // The loop is fixed at 18 rows, so analogConfListSlave must hold at least 18 entries;
            // 18 * 3 * 2 = 108 registers.
            if (!show_slaves_confirmation("Write Analog Top conf", "Analog top Conf")) return;

            ProcItem p = new ProcItem("Analog TOP to selected");
            p.Buff = new ushort[108];     //18 modules * 3 floats * 2 regs
            p.MbAddr = MBaddr.SLV_REG_CFG_ANALOGIN_TOP;
            p.Th_proc = Process_slaves.Write_SELECTED_slaves;
            p.Type = Process_type.TO_SELECTED_SLAVES;

            ushort th = 0;
            for (int a = 0; a < 18; a++)
            {
                Utils.floatToUshorts(p.Buff, ref th, analogConfListSlave[a].K);
                Utils.floatToUshorts(p.Buff, ref th, analogConfListSlave[a].offset);
                Utils.floatToUshorts(p.Buff, ref th, analogConfListSlave[a].nMean);
            }
            Do_work_selected_GWs(p);
        }

        private void butt_HV_to_selecteds_Click(object sender, RoutedEventArgs e)
        {
            // Three floats from hvConf, in the order read_one_slave_Completed decodes them: K,
            // offset, threshold.
            if (!show_slaves_confirmation("Write HV conf", "HV Conf")) return;

            ProcItem p = new ProcItem("HV to selected");
            p.Buff = new ushort[6];     //3 floats * 2 regs
            p.MbAddr = MBaddr.SLV_REG_CFG_HV;
            p.Th_proc = Process_slaves.Write_SELECTED_slaves;
            p.Type = Process_type.TO_SELECTED_SLAVES;

            ushort th = 0;
            Utils.floatToUshorts(p.Buff, ref th, (float)main.hvConf.K);
            Utils.floatToUshorts(p.Buff, ref th, (float)main.hvConf.offset);
            Utils.floatToUshorts(p.Buff, ref th, (float)main.hvConf.threshold);

            Do_work_selected_GWs(p);
        }

        private void butt_CHANNEL_MAP_to_selecteds_Click(object sender, RoutedEventArgs e)
        {

            // Packs the 32 channel numbers two per register, the even row in the low byte and the
            // odd row in the high byte: channel 3 in row 0 and channel 7 in row 1 give 0x0703.
            if (!show_slaves_confirmation("Write Channel map", "Channel Map")) return;

            ProcItem p = new ProcItem("Channel map to selected");
            p.Buff = new ushort[(32 + 1) / 2];   //32 registers
            p.MbAddr = MBaddr.SLV_REG_CFG_MUX_CHANNELS;
            p.Th_proc = Process_slaves.Write_SELECTED_slaves;
            p.Type = Process_type.TO_SELECTED_SLAVES;
            for (int i = 0; i < 16; i++)
                p.Buff[i] = (ushort)(channelMapList[2 * i + 1].channel << 8 | (channelMapList[2 * i].channel & 0xff));
            Do_work_selected_GWs(p);
        }

       

        /// <summary>
        /// Shows the target gateway and the selected slaves, as id : mac one per line, and returns
        /// true only for OK. With no gateway chosen it refuses. With no slave selected it still
        /// asks and names 0 slaves. Closing the box counts as Cancel.
        /// </summary>
        private bool show_slaves_confirmation(String str_cmd, String str_2)
        {
            String mess = "";
            if (gw_in_devices_list == null)
            {
                MessageBox.Show(this, "Please select some SSX.", "Slaves confirmation", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return false;
            }
            for (int i = 0; i < listCBs.SelectedItems.Count; i++)
            {
                CBitem item = (CBitem)listCBs.SelectedItems[i];
                mess += item.id.ToString() + " : " + item.mac;

                mess += "\n";
            }
            MessageBoxResult result = MessageBox.Show(this, "GW " + gw_in_devices_list.Id + ": " + gw_in_devices_list.ip_addr + "\n" + str_cmd + " to " + listCBs.SelectedItems.Count + " SLAVEs!\n\n" + mess, str_2, MessageBoxButton.OKCancel, MessageBoxImage.Exclamation);
            switch (result)
            {
                case MessageBoxResult.OK:
                    return true;
                case MessageBoxResult.Cancel:
                    return false;
            }
            return false;
        }
        /// <summary>
        /// Same dialog for gateways. An empty selection is not refused here; the text just reads 0
        /// GWs.
        /// </summary>
        private bool show_GWs_confirmation(String str_cmd, String str_2)
        {
            String mess = "";

            for (int i = 0; i < list_GWs.SelectedItems.Count; i++)
            {
                GWitem item = (GWitem)list_GWs.SelectedItems[i];
                mess += item.Id.ToString() + " : " + item.ip_addr;
                mess += "\n";
            }
            MessageBoxResult result = MessageBox.Show(this, str_cmd + " to " + list_GWs.SelectedItems.Count + " GWs!\n\n" + mess, str_2, MessageBoxButton.OKCancel, MessageBoxImage.Exclamation);
            switch (result)
            {
                case MessageBoxResult.OK:
                    return true;
                case MessageBoxResult.Cancel:
                    return false;
            }
            return false;
        }

        /// <summary>
        /// Starts a prepared job: locks the buttons and wires DoWork, ProgressChanged and the
        /// completion handlers, workCompleted first and then the job's own Completed_proc. It fills
        /// the gateway list, the slave list and Total according to the job type, adds the row to
        /// ProcLinkedList and runs the worker with the ProcItem as its argument. With no gateway
        /// selected it logs a hint but still runs over an empty list, and that job ends at once.
        /// </summary>
        private void Do_work_selected_GWs(ProcItem proc )
        {
            // The name is read before the try so the catch can still name the job.
            String worker_name = proc.Name;
            System.ComponentModel.RunWorkerCompletedEventHandler proc_completed = proc.Completed_proc;
            try
            {
                BackgroundWorker worker = proc.Worker;

                // check if connected
                enable_buttons(false);

                worker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker1_DoWork);

                if (list_GWs.SelectedItems.Count == 0)
                {
                    addToLog(worker_name + "... please, select some GWs.", Brushes.Red);
                }
                worker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.workCompleted);

                if (proc_completed != null)
                {
                    worker.RunWorkerCompleted += proc_completed;
                }
                worker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.ProgressChanged);
                worker.WorkerReportsProgress = true;
                worker.WorkerSupportsCancellation = true;
                IList<GWitem> items_gws = new List<GWitem>();
                IList<CBitem> items_ssxs = new List<CBitem>();
                // All slaves: List_ssx stays null and Total is the slave count across the selected
                // gateways, so gateways with 5 and 3 slaves give 8.
                if (proc.Type == Process_type.TO_ALL_SLAVES)
                {
                    proc.Total = 0;
                    foreach (GWitem item in list_GWs.SelectedItems)
                    {
                        items_gws.Add(item);
                        items_ssxs = null;
                        proc.Total += item.cbLinkedList.Count();
                    }
                }
                else if (proc.Type == Process_type.TO_GWs)
                {
                    // Gateway jobs count one unit per selected gateway.
                    proc.Total = 0;
                    foreach (GWitem item in list_GWs.SelectedItems)
                    {
                        proc.Total += 1;
                        items_gws.Add(item);
                    }
                    items_ssxs = null;
                }
                else
                {
                    // Selected slaves: the target is the single gateway chosen by double-click,
                    // whatever list_GWs selects, and Total is the number of selected slaves.
                    proc.Total = 0;
                    items_gws.Add(gw_in_devices_list);
                    foreach (CBitem item in listCBs.SelectedItems)
                    {
                        proc.Total += 1;
                        items_ssxs.Add(item);
                    }
                }
                proc.List_gw = items_gws;
                proc.List_ssx = items_ssxs;
                // Added before the worker starts, so the row already exists when the first
                // progress report arrives.
                ProcLinkedList.Add(proc);
                addToLog("Executing  " + proc.Print(), Brushes.Blue);
                // The ProcItem becomes DoWorkEventArgs.Argument in backgroundWorker1_DoWork.
                worker.RunWorkerAsync(proc);
            }
            catch (Exception e)
            {
                addToLog(worker_name + "error: " + e.Message, Brushes.Red);
            }

        }

        /// <summary>
        /// Reads one register block from the first selected slave of the double-clicked gateway, on
        /// a fresh BackgroundWorker. The routine's result is wrapped with the read address in a
        /// ReadOneResult, which read_one_slave_Completed decodes. The job never enters
        /// ProcLinkedList, so it has no row and no cancel button.
        /// </summary>
        private void Do_work_ONE_SLAVEs(ushort mbAddrUpdate, ushort mbAddrRead, ushort n_regs, string worker_name, Func<System.ComponentModel.BackgroundWorker, GWitem, CBitem, ushort, ushort, ushort, string, ushort[]> th_proc)
        {
            try
            {
                ushort[] val;
                BackgroundWorker worker = new BackgroundWorker();

                // check if connected
                enable_buttons(false);
                // The gateway and the slave are captured now, so changing the selection during the
                // read does not change the target.
                GWitem it = gw_in_devices_list;
                // At least one slave must be selected; only the first is used. With none selected
                // this throws and the outer catch logs it and unlocks the buttons.
                CBitem slv = (CBitem)listCBs.SelectedItems[0];

                worker.DoWork += new DoWorkEventHandler(
                    delegate (object s, DoWorkEventArgs evt)
                    {
                        // Preset with a null value, so the completion handlers still receive a
                        // ReadOneResult when the routine throws; read_one_slave_Completed skips
                        // null values.
                        evt.Result = new ReadOneResult(worker_name, null, 0, slv.id, slv.mac);
                        it.Cmd = false;
                        try
                        {
                            val = th_proc(worker, it, slv, mbAddrUpdate, mbAddrRead, n_regs, worker_name);
                            evt.Result = new ReadOneResult(worker_name, val, mbAddrRead, slv.id, slv.mac);
                            
                        }
                        catch (Exception error)
                        {
                            // An abort or a cancellation ends quietly; any other error reaches the
                            // log through ReportProgress.
                            if (error is ThreadAbortException || error is OperationCanceledException)
                            {
                                return;
                            }
                            worker.ReportProgress(0, new LogParams(worker_name + " error (GW " + it.Id + ", ssx: " + slv.id + "): " + error.Message, Brushes.Red));
                        }
                    }
                );

                addToLog("Executing  " + worker_name + " ...", Brushes.Blue);

                if (listCBs.SelectedItems.Count == 0)
                {
                    addToLog(worker_name + "... please, select some slaves.", Brushes.Red);
                }
                worker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.workCompleted);
                worker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.read_one_slave_Completed);
                worker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.ProgressChanged);
                worker.WorkerReportsProgress = true;
                worker.WorkerSupportsCancellation = true;

                ProcItem proc = new ProcItem(worker_name, worker);
                proc.State = Process_state.RUNNING;
                worker.RunWorkerAsync();
            }
            catch (Exception e)
            {
                if (e is ThreadAbortException || e is OperationCanceledException)
                {
                    return;
                }
                enable_buttons(true);
                addToLog( worker_name + " error: " + e.Message, Brushes.Red);
            }

        }

        /// <summary>
        /// Runs on the worker thread. One thread per target gateway runs proc.Th_proc(proc,
        /// gateway); a thread's errors are logged, and an abort or cancellation ends it quietly.
        /// The loop below then polls the threads until none is alive or a cancel is requested.
        /// evt.Result is set up front, so the completion handler gets the WorkResult even when no
        /// thread starts.
        /// </summary>
        private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs evt)
        {
            ProcItem proc = evt.Argument as ProcItem;
            try
            {
                proc.Waiting_threads = true;
                IList<GWitem> list = proc.List_gw;
                List<String> new_string_list = proc.Tz_list;

                evt.Result = new WorkResult(proc.Name, proc, list, new_string_list);
                // Cmd is cleared on every target gateway before any thread starts.
                foreach (GWitem item in list)
                    item.Cmd = false;

                foreach (GWitem it in list)
                {
                    // The foreach variable is fresh in each iteration, so every thread captures
                    // its own gateway.
                    Thread thread = new Thread(() =>
                    {
                        try
                        {
                            proc.Th_proc(proc, it);
                        }
                        catch (Exception error)
                        {
                            if (error is ThreadAbortException || error is OperationCanceledException)
                            {
                                return;
                            }
                            proc.Worker.ReportProgress(0, new LogParams(proc.Name + " error (GW " + it.Id + "): " + error.Message, Brushes.Red));
                        }
                    }
                    );

                    proc.Threads.Add(thread);
                    thread.Start();
                }
                proc.Worker.ReportProgress(0, new LogParams("Enter to waitting threads! " + proc.Name, Brushes.Orange));
                // Waiting_threads is cleared at the start of each pass and set again by any thread
                // still alive. Each thread check sleeps 50 ms, so a pass over 10 threads takes
                // about 500 ms, and a cancel is noticed within one such step.
                while (proc.Waiting_threads)
                {
                    try
                    {
                        proc.Waiting_threads = false;
                        foreach (Thread th in proc.Threads)
                        {
                            Thread.Sleep(50);
                            if (th.IsAlive)
                                proc.Waiting_threads = true;
                            // On cancel, every thread is aborted and then all are joined, so no
                            // routine is still running when the LEDs turn grey and the job is
                            // marked CANCELED. Setting evt.Cancel makes RunWorkerCompleted report
                            // Cancelled.
                            if (proc.Worker.CancellationPending)
                            {
                                proc.Worker.ReportProgress(-1, new LogParams("Cancelation pending... " + proc.Name, Brushes.Orange));
                                foreach (Thread t in proc.Threads)
                                {
                                    t.Abort();
                                }
                                foreach (Thread t in proc.Threads)
                                {
                                    t.Join();
                                }
                                foreach (GWitem gw in list)
                                {
                                    gw.GWledColor = Brushes.LightGray;
                                }
                                proc.Waiting_threads = false;
                                proc.State = Process_state.CANCELED;
                                proc.Button_content = Butt_content.DELETE;
                                evt.Cancel = true;
                                proc.Threads.Clear();
                                return;
                            }
                        }
                        if (!proc.Waiting_threads)
                        {
                            proc.Worker.ReportProgress(-1, new LogParams("proc.Waiting_threads == false " + proc.Name, Brushes.Orange));
                        }

                    }
                    catch (Exception error)
                    {
                        // A failure during one pass is logged, and polling goes on.
                        proc.Worker.ReportProgress(-1, new LogParams("waitting threads error: " + error.Message, Brushes.Red));
                    }
                }
                proc.Worker.ReportProgress(-1, new LogParams("Exit from waitting threads! " + proc.Name, Brushes.Orange));

            }
            catch (Exception e)
            {
                proc.Worker.ReportProgress(0, new LogParams("backgroundWorker1_DoWork() : " + e.Message, Brushes.Red));
            }
        }

        /// <summary>
        /// Runs on the UI thread and logs each message with its brush. A positive
        /// ProgressPercentage with a job attached is treated as a count of finished targets: 3 with
        /// Total 8 gives 3 * 100 / 8 = 37 in integer division, with Evolution set to Partial/Total.
        /// The 0 and -1 sent with plain messages leave progress untouched.
        /// </summary>
        private void ProgressChanged(object sender, ProgressChangedEventArgs evt)
        {
            try
            {
                LogParams lp = (LogParams)evt.UserState;
                if (lp != null)
                {
                    if (evt.ProgressPercentage > 0 && lp.Proc != null)
                    {
                        lp.Proc.Progress = evt.ProgressPercentage * 100 / lp.Proc.Total;
                        lp.Proc.Evolution = lp.Proc.Partial.ToString() + "/" + lp.Proc.Total.ToString();
                    }
                    if (lp.Mess != null)
                        addToLog(lp.Mess, lp.Col_mess);
                }
            }
            catch (Exception error)
            {
                addToLog("ProgressChanged() error: " + error.Message, Brushes.Red);
            }
        }
        /// <summary>
        /// Shared completion handler for both job paths. It clears the wait cursor, unlocks the
        /// buttons and logs the outcome. A finished WorkResult job gets Progress 100, FINISH and a
        /// Delete button. Single-slave reads carry a ReadOneResult, so the WorkResult cast throws
        /// and the catch logs the job by name instead. Afterwards the status LEDs of the selected
        /// gateways turn grey, and an IP-config write reloads the gateway list from its file.
        /// </summary>
        private void workCompleted(object sender, RunWorkerCompletedEventArgs evt)
        {
            try
            {
                Mouse.OverrideCursor = null;
                enable_buttons(true);

                if (evt.Cancelled)
                {
                    try
                    {
                        addToLog("Work Canceled!\n", Brushes.Green);
                    }
                    catch (Exception )
                    {

                        ReadOneResult r = (ReadOneResult)evt.Result;
                        addToLog("Work " + r.Worker_name + " conceled!\n" , Brushes.Green);
                    }
                }
                else if (evt.Error != null)
                {
                    addToLog(evt.Error.Message, Brushes.Red);
                }
                else
                {
                    try
                    {
                        WorkResult res = (WorkResult)evt.Result;
                        res.Proc.Progress = 100;
                        addToLog("Work " + res.Proc.Print() + " finished!\n", Brushes.Green);
                        res.Proc.State = Process_state.FINISH;
                        res.Proc.Button_content = Butt_content.DELETE;
                    }
                    catch( Exception )
                    {
                        ReadOneResult r = (ReadOneResult)evt.Result;
                        addToLog("Work " + r.Worker_name + " finished!\n" , Brushes.Green);
                    }
                    
                }

            }
            catch (Exception e)
            {
                addToLog("work completed error: " + e.Message, Brushes.Red);
                enable_buttons(true);
            }
            //aqui se pone lo de borrar los flashs
            try
            {
                // Takes the list file from the selected gateways; when they differ, the last one
                // wins.
                String file_path = null;
                Task.Delay(1000);
                foreach (GWitem item in list_GWs.SelectedItems)
                {
                    // A red gateway LED is left as it is; other gateway LEDs and every slave LED
                    // go back to grey.
                    if (item.GWledColor != Brushes.Red)
                    {
                        item.GWledColor = Brushes.LightGray;
                    }
                    item.SLVledColor = Brushes.LightGray;
                    //All the items I touch here are in the original list with the original file_path -going to use this file_path to change the colors and then reload the file
                    file_path = item.GWs_list_file;
                }
                WorkResult res;
                try
                {
                     // RunWorkerCompletedEventArgs.Result throws when the work was cancelled or
                     // failed, and single-slave reads hold a ReadOneResult; in all these cases the
                     // method ends here.
                     res = (WorkResult)evt.Result;
                }
                catch
                {
                    return ;
                }
                
               // An IP-config job that carried a write buffer rebuilds GwLinkedList from the .gws
               // file the same way MenuFileLoad_Click does. The items and their read values are
               // replaced, and the Ids are renumbered in file order.
               if ( res.Proc.MbAddr == MBaddr.REG_GW_IP_CFG && res.Proc.Buff != null)
                {
                    GwLinkedList.Clear();
                    string filename = file_path;
                    string line;
                    System.IO.StreamReader sr = System.IO.File.OpenText(file_path);
                    try
                    {
                        List<string> aux_list = new List<string>();
                        while ((line = sr.ReadLine()) != null)
                        {
                            aux_list = line.Split(' ').ToList();
                            if (aux_list.Count == 3)
                            {
                                GWitem newicon = new GWitem(aux_list[0], aux_list[1], aux_list[2], GwLinkedList.Count + 1, filename);
                                GwLinkedList.Add(newicon);
                            }
                            else
                            {
                                addToLog("Fail to get info form line: " + line, Brushes.Red);
                            }
                        }
                        filename = System.IO.Path.GetFileNameWithoutExtension(file_path);
                        addToLog("File " + filename + " loaded!", Brushes.Blue);
                    }
                    finally { if (sr != null) sr.Dispose(); }
                }
            }
            catch (Exception e)
            {
                addToLog("work completed error! " + e.Message, Brushes.Red);
            }
        }

        /// <summary>
        /// Runs on the UI thread after workCompleted, and only on success; it replaces the combo's
        /// items with the names the job gathered.
        /// </summary>
        public void get_ZT_list_Completed(object sender, RunWorkerCompletedEventArgs evt)
        {
            try
            {
                if (!evt.Cancelled && evt.Error == null)
                {
                    WorkResult wr = (WorkResult)evt.Result;
                    List<String> tz_dires = wr.tz_list;
                    combo_zone_time.Items.Clear();
                    foreach (string s in tz_dires)
                    {
                        combo_zone_time.Items.Add(s);
                    }
                }
            }
            catch (Exception error)
            {
                if (error is ThreadAbortException || error is OperationCanceledException)
                {
                    return;
                }
                addToLog("get_ZT_list_Completed() error: " + error.Message, Brushes.Red);
            }
        }

        /// <summary>
        /// After a successful CBTB job, copies each gateway's gathered cbList into its bound
        /// cbLinkedList, here on the UI thread. When the job carried a folder path (the Download
        /// menu) and at least one slave entry arrived, that path goes to Process.Start.
        /// </summary>
        public void get_CBTB_Completed(object sender, RunWorkerCompletedEventArgs evt)
        {
            bool there_is_cbt_ok = false;
            try
            {
                if (!evt.Cancelled && evt.Error == null)
                {
                    WorkResult wr = (WorkResult)evt.Result;
                    IList<GWitem> list = wr.List;
                    foreach (GWitem gw in list)
                    {
                        gw.cbLinkedList.Clear();
                        foreach (CBitem item in gw.cbList)
                        {
                            there_is_cbt_ok = true;
                            gw.cbLinkedList.Add(item);
                        }
                    }
                    if (wr.Proc.Str_aux != null & there_is_cbt_ok)
                        Process.Start(wr.Proc.Str_aux);
                }
            }
            catch (Exception error)
            {
                if (error is ThreadAbortException || error is OperationCanceledException)
                {
                    return;
                }
                addToLog("get_CBTB_Completed() error: " + error.Message, Brushes.Red);
            }
        }

        /// <summary>
        /// Decodes a single-slave read by its read address into the bound config objects and
        /// switches to the matching tab. A null value, from a failed read, changes nothing. A
        /// cancelled or failed worker makes evt.Result throw, and that is logged.
        /// </summary>
        public void read_one_slave_Completed(object sender, RunWorkerCompletedEventArgs evt)
        {
            try
            {
                ReadOneResult wr = (ReadOneResult)evt.Result;
                ushort[] val = wr.Val;
                ushort readAddr = wr.ReadAddr;
                if (val != null)
                {
                    switch (readAddr)
                    {
                        case MBaddr.SLV_LORA_CONFIG://lora
                            // Multi-register values come low word first: rawBits is val[1] << 16 |
                            // val[0], and the LoRa ID is built from val[6], the lowest word, up to
                            // val[9].
                            loConf.rawBits = ((uint)(val[1]) << 16) | val[0];
                            loConf.PreamLength = val[2];
                            loConf.FixedPkLength = val[3];
                            loConf.Frq = (uint)val[5] << 16 | val[4];
                            loConf.LoRa_ID = (ulong)((ulong)val[9] << 48 | (ulong)val[8] << 32 | (ulong)val[7] << 16 | val[6]);
                            loConf.Label_device_readed = "SSX " + wr.Slv_id + ": " + wr.Slv_mac;
                            LoRa.IsSelected = true;
                            break;

                        case MBaddr.SLV_SYS_CONFIG://sys
                            // config has to be set before zLimit. The config setter also derives
                            // zLimit from bits 24 to 31, which are zero here, and would clear a
                            // zLimit taken from the high byte of val[1] if it were set first.
                            sysConf.config = ((uint)(val[1] & 0xff) << 16) | val[0];
                            sysConf.zLimit = (byte)(val[1] >> 8);
                            sysConf.dataLogInterval = ((uint)val[3] << 16) | val[2];
                            // Registers 4 to 11 give the 16 user-key bytes and registers 12 and 13
                            // the 4 device-type bytes, both copied in memory byte order.
                            var arr0 = val.Skip(4).Take(val.Length - 4).ToArray();
                            byte[] byteArray0 = new byte[16];
                            Buffer.BlockCopy(arr0, 0, byteArray0, 0, 16);
                            main.sysConf.userKey = byteArray0;
                            var arr = val.Skip(12).Take(val.Length - 12).ToArray();
                            byte[] byteArray = new byte[4];
                            Buffer.BlockCopy(arr, 0, byteArray, 0, 4);
                            main.sysConf.deviceType = byteArray;
                            loConf.Label_sysConfig_device = "SSX " + wr.Slv_id + ": " + wr.Slv_mac;
                            Slv_Sys.IsSelected = true;
                            break;

                        case MBaddr.SLV_REG_CFG_ANALOGIN://analog
                            main.analogConfList.Clear();
                            // The channel count comes from the listCBs entry whose id matches the
                            // slave that was read. With no match it stays 0 and the bottom list is
                            // left empty. Each channel takes six registers: K, offset and nMean.
                            int num_of_chann = 0;
                            for (int a = 0; a < listCBs.Items.Count; a++)
                            {
                                CBitem item = (CBitem)listCBs.Items[a];
                                if (item.id == wr.Slv_id)
                                {
                                    num_of_chann = item.chann_count;
                                    break;
                                }
                            }
                            for (int a = 0; a < num_of_chann; a++)
                            {
                                float a_a = Utils.ushortsToFloat(val[6 * a], val[6 * a + 1]);
                                float a_b = Utils.ushortsToFloat(val[6 * a + 2], val[6 * a + 3]);
                                float a_c = Utils.ushortsToFloat(val[6 * a + 4], val[6 * a + 5]);
                                main.analogConfList.Add(new AnalogConfItem(a_a, a_b, a_c, a));
                            }
                            main.loConf.Label_anBottom_device = "SSX " + wr.Slv_id + ": " + wr.Slv_mac;
                            Analog.IsSelected = true;
                            break;

                        case MBaddr.SLV_REG_CFG_ANALOGIN_TOP://analog
                            main.analogConfListSlave.Clear();
                            // 18 rows of six registers, the same layout the top write uses.
                            for (int a = 0; a < 18; a++)
                            {
                                float a_a = Utils.ushortsToFloat(val[6 * a], val[6 * a + 1]);
                                float a_b = Utils.ushortsToFloat(val[6 * a + 2], val[6 * a + 3]);
                                float a_c = Utils.ushortsToFloat(val[6 * a + 4], val[6 * a + 5]);
                                main.analogConfListSlave.Add(new AnalogConfItem(a_a, a_b, a_c, a));
                            }
                            main.loConf.Label_anTop_device = "SSX " + wr.Slv_id + ": " + wr.Slv_mac;
                            AnalogTOP.IsSelected = true;
                            break;

                        case MBaddr.SLV_REG_CFG_HV:
                            main.hvConf.K = Utils.ushortsToFloat(val[0], val[1]);
                            main.hvConf.offset = Utils.ushortsToFloat(val[2], val[3]);
                            main.hvConf.threshold = Utils.ushortsToFloat(val[4], val[5]);

                            HV.IsSelected = true;
                            break;

                        case MBaddr.SLV_REG_CFG_MUX_CHANNELS:
                            main.channelMapList.Clear();
                            for (int a = 0; a < 16; a++)
                            {
                                // The even channel comes from the low byte and the odd one from
                                // the high byte, the layout the channel-map write packs.
                                main.channelMapList.Add(new ChannelItem(2 * a, (val[a] & 0xff)));
                                main.channelMapList.Add(new ChannelItem(2 * a + 1, (val[a] >> 8)));
                            }
                            main.loConf.Label_channel_device = "SSX " + wr.Slv_id + ": " + wr.Slv_mac;
                            break;

                        case MBaddr.SLV_REG_HOLDING://holding
                            // val[2] is shown in volts and val[1] in tenths of a degree, so 235
                            // shows as 23.5 ºC. The bits of val[0] map to the flags below; bits 12
                            // and 13 are not decoded.
                            labelVoltage.Content = string.Format("Volt: {0} V", val[2]);
                            labelTemp.Content = string.Format("Temp: {0} ºC", val[1] / 10.0f);
                            loConf.DigIn1 = ((val[0] & 0x01) != 0);      // digin1value
                            loConf.DigIn2 = (((val[0] >> 1) & 0x01) != 0);     // digin2value
                            loConf.IDPROG_SW = (((val[0] >> 2) & 0x01) != 0); // idprog_switch
                            loConf.BOOTLOADER_SW = (((val[0] >> 3) & 0x01) != 0);     //bootloader_switch
                            loConf.DEFAULT_CFGLOAD = (((val[0] >> 4) & 0x01) != 0);        // default_load_switch
                            loConf.bLora_OK = (((val[0] >> 5) & 0x01) != 0);
                            loConf.bHV_OK = (((val[0] >> 6) & 0x01) != 0);
                            loConf.bRS485_OK = (((val[0] >> 7) & 0x01) != 0);
                            loConf.bSlave_OK = (((val[0] >> 8) & 0x01) != 0);
                            loConf.bEFLASH_OK = (((val[0] >> 9) & 0x01) != 0);
                            loConf.bRTC_OK = (((val[0] >> 10) & 0x01) != 0);
                            loConf.bSRAM_OK = (((val[0] >> 11) & 0x01) != 0);
                            loConf.bHV_RECVOK = (((val[0] >> 14) & 0x01) != 0);
                            loConf.bPendingData = (((val[0] >> 15) & 0x01) != 0);

                            main.loConf.Label_holding_device = "SSX " + wr.Slv_id + ": " + wr.Slv_mac;
                            Slv_Hld.IsSelected = true;
                            // Template and channel count come from the slave selected when the
                            // read completes. Channel i sits in register 4 + i / 2, and the byte
                            // is divided by 10. S4 puts even channels in the low byte and S2 in
                            // the high byte, so S4 channel 5 reads the high byte of val[6], where
                            // 0x7B gives 12.3. Other templates leave these entries as they were.
                            for (int i = 0; i < ((CBitem)listCBs.SelectedItems[0]).chann_count; i++)
                            {

                                if (((CBitem)listCBs.SelectedItems[0]).template == "S4")
                                {
                                    AnalogCurrent analogCur;
                                    if (i % 2 == 0)
                                    {
                                        analogCur = new AnalogCurrent(i, (decimal)(val[4 + i / 2] & 0xff) / 10);
                                    }
                                    else
                                    {
                                        analogCur = new AnalogCurrent(i, (decimal)(val[4 + i / 2] >> 8) / 10);
                                    }
                                    loConf.analogCurrent[i] = analogCur;

                                }
                                else if (((CBitem)listCBs.SelectedItems[0]).template == "S2")
                                {
                                    AnalogCurrent analogCur;
                                    if (i % 2 == 0)
                                    {
                                        analogCur = new AnalogCurrent(i, (decimal)(val[4 + i / 2] >> 8) / 10);
                                    }
                                    else
                                    {
                                        analogCur = new AnalogCurrent(i, (decimal)(val[4 + i / 2] & 0xff) / 10);
                                    }
                                    loConf.analogCurrent[i] = analogCur;
                                }                                
                            }
                            //hay que meter ceros en el resto
                            for (int i = ((CBitem)listCBs.SelectedItems[0]).chann_count; i < 32; i++)
                            {
                                AnalogCurrent analogCur = new AnalogCurrent(i, 0);
                                loConf.analogCurrent[i] = analogCur;
                            }
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                addToLog("read_one_slave_Completed() error: " + e.Message, Brushes.Red);
            }
        }

        /// <summary>
        /// Fills the picker with the local time; buttonWriteTime_Click sends whatever the picker's
        /// Text then shows.
        /// </summary>
        private void buttonNowTime_Click(object sender, RoutedEventArgs e)
        {
            DateTime datetime = System.DateTime.Now;
            RemoteDateTimePicker.Text = "";
            RemoteDateTimePicker.Value = datetime;
        }

        /// <summary>
        /// Opens the .gws file dialog as soon as the window loads. Each ScrollViewer is taken as
        /// the grandchild of its slave list, which expects the ListView template to place it at
        /// that depth; otherwise the cast gives null and the next line throws. listCBs gets hidden
        /// scroll bars, and scrolling either list moves the other.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            MenuFileLoad_Click(null, null);
            sv1 = VisualTreeHelper.GetChild(VisualTreeHelper.GetChild(listCBs, 0), 0) as ScrollViewer;
            sv2 = VisualTreeHelper.GetChild(VisualTreeHelper.GetChild(listCBs2, 0), 0) as ScrollViewer;
            sv1.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
            sv1.HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden;
            sv1.ScrollChanged += sv1_ScrollChanged;
            sv2.ScrollChanged += sv2_ScrollChanged;
        }

        /// <summary>
        /// Setting the other viewer to the offset it already has raises no further ScrollChanged,
        /// so the two handlers do not keep triggering each other.
        /// </summary>
        private void sv1_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            sv2.ScrollToVerticalOffset(sv1.VerticalOffset);
        }

        private void sv2_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            sv1.ScrollToVerticalOffset(sv2.VerticalOffset);
        }

        /// <summary>
        /// Closes the comm window and stops the poll timer. It then aborts every thread of every
        /// job before joining any of them, so the threads wind down together, and Shutdown ends the
        /// app once they are gone.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            wComm.Close();
            aTimer.Stop();
            aTimer.Dispose();
            addToLog("Closing Window. \nAborting processes...", Brushes.Blue);
            foreach (ProcItem proc in ProcLinkedList)
            {
                foreach (Thread th in proc.Threads)
                {
                    th.Abort();
                }
            }
            addToLog("Joining processes...", Brushes.Blue);
            foreach (ProcItem proc in ProcLinkedList)
            {
                foreach (Thread th in proc.Threads)
                {
                    th.Join();
                }
            }
            addToLog("Shutdown application.\n\n\n", Brushes.Blue);
            Application.Current.Shutdown();
        }

        private void ButtGW_NTP_server_Status_Click(object sender, RoutedEventArgs e)
        {
            this.Execute_SSH_command ("systemctl status systemd-timesyncd", false );
        }
        private void ButtGW_ifconfig_Click(object sender, RoutedEventArgs e)
        {
            this.Execute_SSH_command( "/sbin/ifconfig", false );
        }
        private void ButtGW_time_status_Click(object sender, RoutedEventArgs e)
        {
            this.Execute_SSH_command("timedatectl", false);
        }

        private void ButtGW_NTP_server_info_Click(object sender, RoutedEventArgs e)
        {
            this.Execute_SSH_command("timedatectl show-timesync", false);
        }

        /// <summary>
        /// Runs one command synchronously on the UI thread against the first selected gateway,
        /// using its stored credentials or, when as_root is set, a fixed root login. The wait
        /// cursor shows while it blocks. Output goes to the SSH tab; an error is logged and
        /// switches back to the main log. The closing Done line is logged either way.
        /// </summary>
        private void Execute_SSH_command(String s_cmd , bool as_root)
        {
            String ipaddress=null;
            try
            {
                if (list_GWs.SelectedItems.Count == 0)
                {
                    addToLog("... please, select some GWs.", Brushes.Red);
                    return;
                }

                Mouse.OverrideCursor = Cursors.Wait;


                 ipaddress = ((GWitem)(list_GWs.SelectedItems[0])).ip_addr;
                String username = ((GWitem)(list_GWs.SelectedItems[0])).user;
                String password = ((GWitem)(list_GWs.SelectedItems[0])).pass;

                addToLog(ipaddress + ": Execute_SSH_command() " + s_cmd, Brushes.Blue);
                if (as_root)
                {
                    username = "root";
                    password = "<ROOT_PASSWORD>";
                }
                // The using block disposes the client even when Connect or Execute throws.
                using (SshClient client = new SshClient(ipaddress, username, password))
                {
                    tabControlLog.SelectedIndex = 1;
                    client.Connect();

                    var ssh_cmd_result = client.CreateCommand(s_cmd);
                    String result = ssh_cmd_result.Execute();
                    addToSSH(username, ipaddress, s_cmd, ssh_cmd_result.Error, result);
                    client.Disconnect();
                }
            }
            catch (Exception error)
            {
                addToLog(ipaddress + ": Executing '" + s_cmd + "'\r" + error.Message , Brushes.Red);
                tabControlLog.SelectedIndex = 0;
            }

            Mouse.OverrideCursor = null;
            addToLog(ipaddress + ": Execute_SSH_command() " + s_cmd + " Done." , Brushes.Green);
        }
        /// <summary>
        /// Return runs the typed command on the first selected gateway only; the menu item sends it
        /// to all selected gateways as a job.
        /// </summary>
        private void ssh_cmd_text_box_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                Execute_SSH_command(ssh_cmd_text_box.Text, false);
            }
        }
        /// <summary>
        /// Clears any selection at once, so the selected slaves that jobs read exist only in
        /// listCBs.
        /// </summary>
        private void listCBs2_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (listCBs2.SelectedIndex != -1) listCBs2.SelectedIndex = -1;
        }

        /// <summary>
        /// Restores 18 rows with the same defaults (312.5f / 5 is 62.5) plus two rows with K 1,
        /// offset 0 and nMean 100. That makes 20 rows, the size the bottom write expects.
        /// </summary>
        private void butt_ANALOG_default_Click(object sender, RoutedEventArgs e)
        {

            main.analogConfList.Clear();
            int a = 0;
            for (; a < 18; a++)
            {
                float a_a = 312.5f / 5;
                float a_b = 78.125f;
                float a_c = 20;
                main.analogConfList.Add(new AnalogConfItem(a_a, a_b, a_c, a));
            }
            main.analogConfList.Add(new AnalogConfItem(1, 0, 100, a++));
            main.analogConfList.Add(new AnalogConfItem(1, 0, 100, a++));
            main.loConf.Label_anBottom_device = "Default values";

        }

        /// <summary>
        /// Starts six separate read jobs, each with its own worker and row, running side by side.
        /// The handlers do not use sender or e, so null is passed.
        /// </summary>
        private void GW_read_config_click (Object sender, RoutedEventArgs e )
        {
            ButtGWCommSettRead_Click(null, null);
            ButtGW_NTP_server_Read_Click(null, null);
            buttonReadTime_Click(null, null);
            butt_read_GWs_sys_Click(null, null);
            butt_version_Click(null, null);
            buttonReadZoneTime_Click(null, null);
        }

        /// <summary>
        /// Copies the first selected gateway's last read values into CommSettings_GW for editing,
        /// then switches to the IP tab. Each address text is split on '.'. A part that does not
        /// parse gives 0, because TryParse sets its out value to 0 on failure, and text with fewer
        /// than four parts throws IndexOutOfRangeException.
        /// </summary>
        private void GW_view_IP_config_click ( Object sender, RoutedEventArgs e )
        {
            if ( list_GWs.SelectedItems.Count > 0) { 
                ushort aux;
                GWitem gw = (GWitem)list_GWs.SelectedItems[0];
                if ( gw.ip != null)
                {
                    string[] new_ip_addr = gw.ip.Split('.');
                    ushort.TryParse(new_ip_addr[0], out aux);
                    CommSettings_GW.ipAddr0 = aux;
                    ushort.TryParse(new_ip_addr[1], out aux);
                    CommSettings_GW.ipAddr1 = aux;
                    ushort.TryParse(new_ip_addr[2], out aux);
                    CommSettings_GW.ipAddr2 = aux;
                    ushort.TryParse(new_ip_addr[3], out aux);
                    CommSettings_GW.ipAddr3 = aux;
                }
                if ( gw.mask!= null)
                {
                    string[] new_mask_addr = gw.mask.Split('.');
                    ushort.TryParse(new_mask_addr[0], out aux);
                    CommSettings_GW.netmask0 = aux;
                    ushort.TryParse(new_mask_addr[1], out aux);
                    CommSettings_GW.netmask1 = aux;
                    ushort.TryParse(new_mask_addr[2], out aux);
                    CommSettings_GW.netmask2 = aux;
                    ushort.TryParse(new_mask_addr[3], out aux);
                    CommSettings_GW.netmask3 = aux;
                }
                if (gw.gate != null)
                {
                    string[] new_gate_addr = gw.gate.Split('.');
                    ushort.TryParse(new_gate_addr[0], out aux);
                    CommSettings_GW.gateway0 = aux;
                    ushort.TryParse(new_gate_addr[1], out aux);
                    CommSettings_GW.gateway1 = aux;
                    ushort.TryParse(new_gate_addr[2], out aux);
                    CommSettings_GW.gateway2 = aux;
                    ushort.TryParse(new_gate_addr[3], out aux);
                    CommSettings_GW.gateway3 = aux;

                }
                if (gw.NTP_server_string != null)
                {
                    CommSettings_GW.ntp_server = gw.NTP_server_string;
                }
                if (gw.Mode != null)
                {
                    // The mode text Config maps to 1 and any other text to 0, the values the mode
                    // commands write.
                    if (!(gw.Mode.Equals("Config")))
                        CommSettings_GW.sysMode = 0;
                    else
                        CommSettings_GW.sysMode = 1;
                }
                CommSettings_GW.sysDLogInterval = gw.DataLogInterval;
                CommSettings_GW.sysTimeOutCfgMode = gw.TimeOutConfigMode;
                CommSettings_GW.sysNloraFail = gw.N_lora_fail;
                
                loConf.Label_ip_device = "GW " + gw.Id + ": " + gw.ip_addr;
            }
            Ip.IsSelected = true;
        }

        /// <summary>
        /// Runs directly as root against the first selected gateway, unlike the job-based service
        /// commands below.
        /// </summary>
        private void ButtGW_deamon_status_Click ( Object sender, RoutedEventArgs e )
        {
            Execute_SSH_command( "systemctl status calrirel-gateway.service", true);
        }

        private void ButtGW_deamon_enable_Click(object sender, RoutedEventArgs e)
        {
            create_process_ssh_command_to_selected_GWs("'enable service' to SELECTED GWs", "systemctl enable calrirel-gateway.service", true);
        }

        private void ButtGW_deamon_dissable_Click(object sender, RoutedEventArgs e)
        {
            create_process_ssh_command_to_selected_GWs("'disable service' to SELECTED GWs", "systemctl disable calrirel-gateway.service", true);
        }

        private void ButtGW_deamon_stop_Click(object sender, RoutedEventArgs e)
        {
            create_process_ssh_command_to_selected_GWs("'stop service' to SELECTED GWs", "systemctl stop calrirel-gateway.service", true);
        }

        private void ButtGW_deamon_restart_Click(object sender, RoutedEventArgs e)
        {
            create_process_ssh_command_to_selected_GWs("'restart service' to SELECTED GWs", "systemctl restart calrirel-gateway.service", true);
        }

        private void ButtGW_deamon_reload_Click(object sender, RoutedEventArgs e)
        {
            create_process_ssh_command_to_selected_GWs("'reload service' to SELECTED GWs", "systemctl daemon-reload", true);
        }

        private void ButtGW_reboot_system_Click(object sender, RoutedEventArgs e)
        {
            create_process_ssh_command_to_selected_GWs("'Reboot system' to SELECTED GWs", "reboot", true);
        }

        /// <summary>
        /// Confirms, then runs cmd over SSH on every selected gateway as a job, with AsSudo taken
        /// from asRoot.
        /// </summary>
        private void create_process_ssh_command_to_selected_GWs(string name, string cmd, bool asRoot)
        {
            if (!show_GWs_confirmation(name, "write to GWs")) return;

            ProcItem p = new ProcItem(name);
            p.Buff = null;
            p.Str_aux = cmd;
            p.AsSudo = asRoot;
            p.Th_proc = Process_GWs.execute_ssh_command;
            p.Completed_proc = null;
            p.Type = Process_type.TO_GWs;
            Do_work_selected_GWs(p);
        }
        /// <summary>
        /// Both boxes must match, and two empty boxes count as a match. The new password travels in
        /// Str_aux to Process_GWs.Ghange_GWs_password for each selected gateway.
        /// </summary>
        private void ButtGW_change_pass_Click(object sender, RoutedEventArgs e)
        {
            String pass1 = passBox_1.Password.ToString();
            String pass2 = passBox_2.Password.ToString();
            if ( pass1 != pass2)
            {
                MessageBox.Show(this, "Passwords must be equals.\n", "Change GWs Password", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            if (!show_GWs_confirmation( "Change_GWs_password", "write to GWs")) return;
           
            ProcItem p = new ProcItem("Change_GWs_password");
            p.Buff = null; 
            p.Str_aux = pass1;
            p.Th_proc = Process_GWs.Ghange_GWs_password;
            p.Completed_proc = null;
            p.Type = Process_type.TO_GWs;
            Do_work_selected_GWs(p);
        }

        private void listCBs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }
    }
}
