/*
 * Sets up a Modbus master over either a serial RTU port or a TCP connection, loads a device
 * register scheme from an XML file, and opens one WinConfig window per slave address, all of which
 * share the current master. Open_Button_Click builds the connection, hands the master to every
 * existing slave window and starts Mbus_timer. On each tick, Periodic_Tasks checks the link; if it
 * has dropped, it calls ClosePort, which resets the controls, and then stops the timer. Connection
 * choices and the scheme path are kept in the application settings, which are saved on closing
 * only if a setting changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.IO.Ports;
using System.Net.Sockets;
using System.Net;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.ComponentModel;

using Microsoft.Win32;
using Modbus.Device;
using Modbus.Serial;
using Modbus.IO;


namespace SSXMonitor
{
	/// <summary>
	/// Lógica de interacción para MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Serial link, used only while master is the serial RTU master.
		/// </summary>
		SerialPort ComPort;
		/// <summary>
		/// One WinConfig per slave, found through drvControl.slaveID; each entry also has a
		/// matching item in cbBox_SelectDevice.
		/// </summary>
		List<WinConfig> Device = new List<WinConfig>();
		/// <summary>
		/// Started only after a link opens; Periodic_Tasks turns it off when the link is lost.
		/// </summary>
		DispatcherTimer Mbus_timer;

		WinConfig ConfigWindow;

		/// <summary>
		/// Holds either a ModbusSerialMaster or a ModbusIpMaster; code picks the cast by testing
		/// the runtime type name.
		/// </summary>
		object master;
		LedBrushes Activity_Led_Brush = new LedBrushes();
		IndicationLeds Activity_Led;

		/// <summary>
		/// Filled through ref by ReadDeviceScheme, then given to each new slave window and written
		/// out on save.
		/// </summary>
		List<RegisterProcess.HldRegisters> DeviceScheme;

		System.Net.Sockets.TcpClient tcp_modbus;

		string ActiveDeviceName;
		/// <summary>
		/// Set by any settings property change; wMain_Closing saves the settings only when this is
		/// true.
		/// </summary>
		bool SaveDflCfg;
		SSXMonitor.Properties.Settings sAttr;

		#region InitializeWin
		public MainWindow()
		{
			// The list order matters for Parities and StopBits: Open_Button_Click casts the
			// selected index straight to the Parity and StopBits enums, e.g. index 2 becomes
			// Parity.Even and StopBits.Two.
			List<string> BaudRates = new List<string>
			{
				"9600","19200","38400","57600","115200","230400","460800","921600"
			};
			List<string> Parities = new List<string>
			{
				"None","Odd","Even","Mark","Space"
			};
			List<string> StopBits = new List<string>
			{
				"None","One","Two","OnePointFive"
			};

			InitializeComponent();

			SaveDflCfg = false;
			sAttr = SSXMonitor.Properties.Settings.Default;
            // Attached before the scheme is loaded and before any port opens, so later assignments
            // to sAttr mark the settings for saving.
            sAttr.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(default_config_change);



            tBox_Status.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;

			Activity_Led = new IndicationLeds(new List<SigLed>() {
					new SigLed(led_Activity, Activity_Led_Brush.Brush_LedGreen, new TimeSpan(0,0,0,0,500), new TimeSpan(0, 0, 0, 0,1500),false),
			});

			UpdateSerialPorts();

			cbBox_BaudRate.ItemsSource = BaudRates;
			// Find returns null when the saved value is not in the list, which leaves the box with
			// no selection.
			cbBox_BaudRate.SelectedValue = BaudRates.Find(x => x == sAttr.BaudRate);

			cbBox_Parity.ItemsSource = Parities;
			cbBox_Parity.SelectedValue = Parities.Find(x => x == sAttr.Parity);

			cbBox_StopBits.ItemsSource = StopBits;
			cbBox_StopBits.SelectedValue = StopBits.Find(x => x == sAttr.StopBits);
			tBox_IPaddr.Text = sAttr.IP_Address;
			tBox_IP_Port.Text= sAttr.IP_Port;


			// At startup the saved scheme file loads without a dialog; a dialog opens only if that
			// file no longer exists.
			FileOpenScheme(false);




            Mbus_timer = new DispatcherTimer();
			Mbus_timer.Interval = new TimeSpan(0, 0, 0, 0, 500);

            #region Handlers
            Mbus_timer.Tick += new EventHandler(Periodic_Tasks);

	        #endregion

		}

		/// <summary>
		/// Clearing ItemsSource first makes the combo box rebuild its list even when the port names
		/// are unchanged; the saved port is reselected only if it is still present.
		/// </summary>
		private void UpdateSerialPorts()
		{
			List<string> Ports = SerialPort.GetPortNames().ToList();

			cbBox_SerialPort.ItemsSource = null;
			cbBox_SerialPort.ItemsSource = Ports;
			cbBox_SerialPort.SelectedValue = Ports.Find(x => x == sAttr.SerialPort);
		}

		void default_config_change(object sender, EventArgs e)
		{
			SaveDflCfg = true;
		}


		#endregion
		#region MBUS_Events
		/// <summary>
		/// Runs every 500 ms while a link is open; a failed check closes the port and disables the
		/// timer, so polling stops until the port is opened again.
		/// </summary>
		private void Periodic_Tasks(Object sender, EventArgs e)
		{

			bool communition_is_ok = false;

			if (master?.GetType().Name == "ModbusSerialMaster")
			{
				communition_is_ok = ((ModbusSerialMaster)master)?.Transport != null && ComPort?.IsOpen == true;
            }
			else
			{
                communition_is_ok = ((ModbusIpMaster)master)?.Transport != null && tcp_modbus?.Client?.Connected == true;
            }

			if(communition_is_ok==false)
			{   
                ClosePort();
			}

            Activity_Led.LedList[0].SetLed();
			Mbus_timer.IsEnabled = communition_is_ok;
		}

		#endregion
		#region StatusText

		/// <summary>
		/// Appends the message on a new line at the end of the status document; errors are shown in
		/// red, bold and italic.
		/// </summary>
		public void WriteStatusText(string message, bool error)
		{
			TextRange range;
			range = new TextRange(tBox_Status.Document.ContentEnd, tBox_Status.Document.ContentEnd);


			range.Text = "\n" + message;
			if (error)
			{
				range.ApplyPropertyValue(TextElement.ForegroundProperty, Brushes.Red);
				range.ApplyPropertyValue(TextElement.FontStyleProperty, FontStyles.Italic);
				range.ApplyPropertyValue(TextElement.FontWeightProperty, FontWeights.Bold);
			}
			else
			{
				range.ApplyPropertyValue(TextElement.ForegroundProperty, SystemColors.ActiveCaptionTextBrush);
			}

		}
		#endregion
		#region PortControl
		/// <summary>
		/// Closes whichever transport matches the master type, disposes the master, and re-enables
		/// both Open buttons and the connection fields.
		/// </summary>
		private void ClosePort()
		{		
			if (master.GetType().Name == "ModbusSerialMaster")
			{
				ComPort?.Close();
				((ModbusSerialMaster)master)?.Dispose();

                UpdateSerialPorts();
                WriteStatusText("Serial port is closed.!! ", true);
            }
			else
			{
                tcp_modbus?.Close();                
                ((ModbusIpMaster)master)?.Dispose();

                WriteStatusText("TCP port is closed.!! ", true);
			}
			Btn_OpenPort.Content = "Open";
			Btn_Open_IP.Content = "Open";
			Btn_Open_IP.IsEnabled = true;
			tBox_IPaddr.IsEnabled = true;
			tBox_IP_Port.IsEnabled = true;

			Btn_OpenPort.IsEnabled = true;
			cbBox_SerialPort.IsEnabled = true;
			cbBox_BaudRate.IsEnabled = true;

		}
        #endregion
        #region PortControl

        /// <summary>
        /// Shared by the serial and TCP buttons, which are told apart by sender Name. If either
        /// link is open, the click closes it; otherwise it opens the serial port or a TCP
        /// connection.
        /// </summary>
        private void Open_Button_Click(object sender, RoutedEventArgs e)
		{
			Button s_bttn = sender as Button;
			
			try
			{ 
				// Serial mode needs both a port and a baud rate before anything else is tried.
				if (s_bttn.Name == "Btn_OpenPort" && (cbBox_SerialPort.SelectedIndex < 0 || cbBox_BaudRate.SelectedIndex < 0))
				{
					{
						WriteStatusText("Select port and baudrate.!\n", true);
						return;
					}
				}
				
				 			
				// && binds tighter than ||, so the TCP side counts as open only when Client exists
				// and is connected.
				if (ComPort?.IsOpen== true || tcp_modbus?.Client != null && tcp_modbus.Connected)
				{
					ClosePort();
				}
				else
				{ 

				bool start_ok=false;
					if (s_bttn.Name == "Btn_OpenPort" && (cbBox_SerialPort.SelectedIndex >= 0))
					{
						int parity_index = cbBox_Parity.SelectedIndex;
						int stopbits_index = cbBox_StopBits.SelectedIndex;

						// An index outside the lists, including -1 for no selection, falls back to
						// Parity None and StopBits One; the serial port rejects StopBits None.
						if(parity_index<0 || parity_index>4)
							parity_index = 0; 
						if (stopbits_index < 1 || stopbits_index > 3)
							stopbits_index = 1; 
						// Always uses 8 data bits; the read timeout is 1 s and the write timeout
						// is 2 s.
						ComPort = new SerialPort(cbBox_SerialPort.Text, Convert.ToInt32(cbBox_BaudRate.Text), (Parity)parity_index, 8, (StopBits)stopbits_index)
						{
							ReadTimeout = 1000,
							WriteTimeout = 2000
						};
			
														
							try
							{

								ComPort.Open();
								// The master is built only after Open succeeds, so a failed open
								// never replaces master.
								master = ModbusSerialMaster.CreateRtu(new SerialPortAdapter(ComPort)); // Crear modbus RTU con el puerto abierto
								((ModbusSerialMaster)master).Transport.SlaveBusyUsesRetryCount = true;

								Btn_OpenPort.Content = "Close";
							Btn_Open_IP.IsEnabled = false;
							Btn_OpenPort.IsEnabled = true;
							start_ok = true;
							// The port and baud rate are stored only after a successful open.
							sAttr.SerialPort=cbBox_SerialPort.Text;
							sAttr.BaudRate = cbBox_BaudRate.Text;
						}
							catch (Exception err)
							{
							// Clears the port selection so the user has to pick a port again.
							cbBox_SerialPort.SelectedIndex = -1;
								Btn_OpenPort.Content = "Open";
								MessageBox.Show(err.Message, "Error abrir puerto serie", MessageBoxButton.OK, MessageBoxImage.Warning);

							}

					}
					else
					{
						IPAddress ip_addr;
						int ip_port=0;

						// The address and the port must both parse; otherwise the IP box is
						// overwritten with a message, which then fails to parse on the next
						// attempt.
						if (IPAddress.TryParse(tBox_IPaddr.Text, out ip_addr) && int.TryParse(tBox_IP_Port.Text,out ip_port))
						{

                            try
                            {
                                tcp_modbus = new System.Net.Sockets.TcpClient();
                                tcp_modbus.Connect(ip_addr.ToString(), ip_port);
                                master = ModbusIpMaster.CreateIp(tcp_modbus); // Crear modbus Ip con el puerto TCP abierto
                                ((ModbusIpMaster)master).Transport.SlaveBusyUsesRetryCount = true;


                                Btn_Open_IP.Content = "Close";
                                Btn_Open_IP.IsEnabled = true;
                                Btn_OpenPort.IsEnabled = false;
                                start_ok = true;
								sAttr.IP_Address = tBox_IPaddr.Text;
								sAttr.IP_Port = tBox_IP_Port.Text;
                            }
                            catch (Exception err)
                            {
                                // Releases the client created for the failed connection attempt.
                                tcp_modbus.Close();
                                Btn_Open_IP.Content = "Open";
                                MessageBox.Show(err.Message, "Error abrir puerto IP", MessageBoxButton.OK, MessageBoxImage.Warning);
                            }

                        }
                        else
                        {
                            tBox_IPaddr.Text = "Bad IP or Port";
                        }




                    }
                    // On success, locks the connection fields and enables slave selection; on
                    // failure, restores them.
                    if (start_ok)
                    {
                        cbBox_SerialPort.IsEnabled = false;
                        cbBox_BaudRate.IsEnabled = false;
                        tBox_IPaddr.IsEnabled = false;
                        tBox_IP_Port.IsEnabled = false;
                        gpBox_SlvAddress.IsEnabled = true;

                        if (Device != null && Device.Count>0)
                    {
                        foreach (WinConfig Dev in Device)
                        {
							// Slave windows created before this connection was opened get the new
							// master here.
							Dev.drvControl.ModbusMaster = master;
						}
                    }

                    // Begins the 500 ms link check.
                    Mbus_timer.Start();
                    }
                    else
                    {
                        cbBox_SerialPort.IsEnabled = true;
						cbBox_BaudRate.IsEnabled = true;
						tBox_IPaddr.IsEnabled = true;
						tBox_IP_Port.IsEnabled = true;
						Btn_Open_IP.IsEnabled = true;
                        gpBox_SlvAddress.IsEnabled = false;
                    }

                }
			   
			}
			catch (Exception err)
			{
				MessageBox.Show(err.Message, "Error PUERTO", MessageBoxButton.OK, MessageBoxImage.Warning);
			}

		}
        #endregion

        #region Menu

        #region FileMenu

        private void MenuItem_OpenScheme(object sender, RoutedEventArgs e)
		{
			FileOpenScheme(true);
		}
		/// <summary>
		/// With select_window true, the dialog always opens. With false, the saved scheme path is
		/// used silently if the file exists. Cancelling the dialog leaves the current scheme and
		/// settings unchanged.
		/// </summary>
		private void FileOpenScheme(bool select_window)
		{
			Microsoft.Win32.OpenFileDialog open_file = new Microsoft.Win32.OpenFileDialog();
			bool found = false;

			// Filter files by extension 
			open_file.Filter = "Xml files (*.xml)|*.xml| All files(*.*)|*.*";

			if (File.Exists(sAttr.Device))
			{
				open_file.FileName = sAttr.Device;
				found = true;
			}
			else
			{
				// Without a saved file, the dialog starts in a Device folder beside the
				// application assembly.
				open_file.InitialDirectory = System.IO.Path.GetDirectoryName(new Uri(Assembly.GetAssembly(typeof(MainWindow)).CodeBase).LocalPath) + "\\Device";							
			}
			if (select_window || !found)
			{
				bool? result = open_file.ShowDialog();
				found = (result == true);
			}
			if (found)
			{
				try
				{

					RegisterProcess.ComControl Reg = new RegisterProcess.ComControl();
					// Both Open buttons are enabled only if ReadDeviceScheme reports success.
					Btn_OpenPort.IsEnabled = Btn_Open_IP.IsEnabled = Reg.ReadDeviceScheme(open_file.FileName, ref DeviceScheme);
					ActiveDeviceName = System.IO.Path.GetFileNameWithoutExtension(open_file.FileName);
					WriteStatusText("Device " + ActiveDeviceName + " loaded.", false);

					sAttr.Device = open_file.FileName;
                }
                catch(Exception err)
				{
					WriteStatusText("Error Loading device scheme "+ err.Message, true);
				}
				
			}
		}

		/// <summary>
		/// Writes the scheme currently in memory to a user-chosen XML file; errors are reported in
		/// the status box.
		/// </summary>
		private void MenuItem_SaveScheme(object sender, RoutedEventArgs e)
		{
			Microsoft.Win32.SaveFileDialog save_file = new Microsoft.Win32.SaveFileDialog();

			// Filter files by extension 
			save_file.Filter = "Xml files (*.xml)|*.xml| All files(*.*)|*.*";
			save_file.InitialDirectory = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

			bool? result = save_file.ShowDialog();

			if (result == true)
			{

				try
				{
					RegisterProcess.ComControl Reg = new RegisterProcess.ComControl();
					Reg.WriteDeviceScheme(save_file.FileName, DeviceScheme);

				}
				catch (Exception err)
				{
					WriteStatusText("Error saving device scheme " + err.Message + "\r\n", true);
				}
			}

		}
		#endregion
		#endregion
		#region CommUnication
		/// <summary>
		/// An unparsable address is replaced by the text Bad IP, so the TCP open later rejects it.
		/// </summary>
		private void txBox_Parse_IP_Address(object sender, RoutedEventArgs e)
		{
			if (!IPAddress.TryParse((sender as TextBox).Text, out _))
				tBox_IPaddr.Text = "Bad IP";
		}
		private void wMain_Closing(object sender, CancelEventArgs e)
		{
			if (SaveDflCfg)
				sAttr.Save();
		}

		private void cbBox_SerialPort_DropDownOpened(object sender, EventArgs e)
		{
			UpdateSerialPorts();
		}
		#endregion

		#region OnEVENTs

		/// <summary>
		/// Asks for a slave address, starting from the last one stored in the settings, or 0 if
		/// that value does not parse. It focuses the existing window for that address, or creates a
		/// new window with the current master, which may not be set yet if no link is open.
		/// </summary>
		private void btn_AddSlaveAddr_Click(object sender, RoutedEventArgs e)
		{
			if (Device!=null)
			{
				short slave;
				if (!short.TryParse(sAttr.SlaveID, out slave))
					slave = 0;

				RegisterProcess.MbusReg pSlave = new RegisterProcess.MbusReg
				{
					name = "SlaveID",
					nValue = slave
				};
				Window_InputAddress dlg = new Window_InputAddress(pSlave);
				bool? resp = dlg.ShowDialog();
				if (resp == false)
					return;

				// Clamped to 0..254; for example, 300 becomes 254 and -5 becomes 0, so
				// Convert.ToByte below cannot overflow.
				slave = Convert.ToInt16(pSlave.nValue);
				if(slave>254)
					slave=254;
				if (slave < 0)
					slave = 0;

				// After clamping, values are at most 254, so N0 never adds a group separator; for
				// example, 100 is stored as 100 and parses back on the next call.
				sAttr.SlaveID = slave.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);


				if(Device.Exists(x => x.drvControl.slaveID == slave))
				{
					Device.Find(x => x.drvControl.slaveID == slave).Activate();
                }
				else
				{
					ComboBoxItem cBoxSlv = new ComboBoxItem();
					
					WinConfig win = new WinConfig(master, Convert.ToByte(slave), ActiveDeviceName, DeviceScheme);
					Device.Add(win);
                    Device.Find(x => x.drvControl.slaveID == slave).Show();

					cBoxSlv.Content = Convert.ToString(slave);
					// The item name gets a Slv_ prefix, for example Slv_17 for slave 17.
					cBoxSlv.Name = "Slv_" + cBoxSlv.Content?.ToString();
					cbBox_SelectDevice.Items.Add(cBoxSlv);
					cbBox_SelectDevice.SelectedIndex = cbBox_SelectDevice.Items.Count - 1;
				}
						


			}
		}

		/// <summary>
		/// Brings up the window for the chosen slave: it is shown if hidden, or activated if
		/// visible but not focused.
		/// </summary>
		private void cbBox_SelectDevice_DropDownClosed(object sender, EventArgs e)
		{
			byte slave;
			var cmbitem = (ComboBoxItem)cbBox_SelectDevice.SelectedItem;
			if (cmbitem == null)
				return;

			bool resulf = byte.TryParse(cmbitem.Content.ToString(), out slave);
			if (resulf)
			{
				if (Device.Exists(x => x.drvControl.slaveID == slave))
				{
                    WinConfig win = Device.Find(x => x.drvControl.slaveID == slave);

					if (!win.IsVisible)
						win.Show();
					else
					if (!win.IsActive)
						win.Activate();
				}
			}
		}

        #endregion

        private void Btn_Config_Click(object sender, RoutedEventArgs e)
        {
			// Created lazily on the first click and reused afterwards.
			if (ConfigWindow == default)
            {
				ConfigWindow = new WinConfig();
            }

			ConfigWindow.Show();
        }

        /// <summary>
        /// Enter checks the address and then acts as a click on the IP button, but only while that
        /// button is enabled.
        /// </summary>
        private void tBox_IPaddr_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
				RoutedEventArgs ae = new RoutedEventArgs();
                txBox_Parse_IP_Address(sender, ae);

				if(Btn_Open_IP.IsEnabled==true)
                    Open_Button_Click(Btn_Open_IP, ae);    
			}
        }
    }
}
