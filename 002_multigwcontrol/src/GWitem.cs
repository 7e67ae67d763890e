/*
 * Models one gateway for the control program: its bindable settings and status, plus the
 * operations that reach the device over Modbus, SSH and SFTP. Each wrapper property stores into a
 * public *_value backing property and raises PropertyChanged, so bound views refresh. Modbus
 * traffic goes through the two ModbusOp objects built in the constructor. Status reads decode into
 * the shared gwStatus object. Slave tables read from the gateway land in cbList or update entries
 * of cbLinkedList, and can be written out as a .CBT text file. Problems are mostly reported as
 * returned strings, with null meaning nothing failed.
 */
using System;
using System.Windows;
using System.Threading;
using System.Windows.Media;
using System.Net.Sockets;
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Renci.SshNet;
using Renci.SshNet.Sftp;
using Renci.SshNet.Common;

namespace multi_gw_control
{
	/// <summary>
	/// One gateway's state and commands; setting a *_value property directly skips PropertyChanged,
	/// so bound views are only notified through the wrapper properties.
	/// </summary>
	[Serializable]
	public class GWitem : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		// Private members
		private void OnPropertyChanged(string propertyName)
		{
			// The null check covers the case where no view has subscribed yet, such as while the
			// constructor assigns the first values.
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		// Public properties
		public string ip_addr
		{
			// ip_addr is backed by Ip_addr_value, while ip is backed by the separate Ip_value, so
			// the two can differ; ip_addr is the address every connection method uses.
			get { return Ip_addr_value; }
			set
			{
				Ip_addr_value = value;
				OnPropertyChanged("ip_addr");
			}
		}
		public int Id_value { get; set; }
		public int SlvId_value { get; set; }
		public int Nslv_value { get; set; }
		public string Ip_addr_value { get; set; }
		public string Ip_value { get; set; }
		public string User_value { get; set; }
		public string Pass_value { get; set; }
		public string Mask_value { get; set; }
		public string Gate_value { get; set; }
		public string Mode_value { get; set; }
		public string TZ_string_value { get; set; }
		public string NTP_server_string_value { get; set; }
		public string DateTime_string_value { get; set; }
		public UInt16 DataLogInterval_value { get; set; }
		public UInt16 TimeOutConfigMode_value { get; set; }
        public Int16 ZoneTime_value { get; set; }
        public Int16 Threshold_value { get; set; }
        public UInt16 Gain_value { get; set; }
        public SolidColorBrush GWledColor_value { get; set; }
		public SolidColorBrush SLVledColor_value { get; set; }
		public bool Cmd_value { get; set; }
		public bool DSTsaving_value { get; set; }
		public string Version_value { get; set; }
		public int N_lora_fail_value { get; set; }

		/// <summary>
		/// Path of the text file read and rewritten by Update_GWS_list_file, one gateway per line
		/// as ip, a second word, and password.
		/// </summary>
		public string GWs_list_file { get; set; }
		public ModbusOp MB_op;
		public ModbusOp MB_op_bridge;
		public GWstatus gwStatus;
		/// <summary>
		/// Slave entries that Read_GW_SLV_holding_registers indexes by position and updates in
		/// place; it must hold at least Nslv items.
		/// </summary>
		public ObservableCollection<CBitem> cbLinkedList { get; set; }
		// Holding registers of Slaves
		public List<CBitem> cbList { get; set; } 


		public string ip
		{
			get
			{
				return Ip_value;
			}
			set
			{
				this.Ip_value = value;
				this.OnPropertyChanged("ip");
			}
		}
		public string user
		{
			get
			{
				return (User_value);
			}
			set
			{
				this.User_value = value;
				this.OnPropertyChanged("user");
			}
		}
		public string pass
		{
			get
			{
				return Pass_value;
			}
			set
			{
				this.Pass_value = value;
				this.OnPropertyChanged("pass");
			}
		}
		public string mask
		{
			get
			{
				return Mask_value;
			}
			set
			{
				this.Mask_value = value;
				this.OnPropertyChanged("mask");
			}
		}
		public string gate
		{
			get
			{
				return Gate_value;
			}
			set
			{
				this.Gate_value = value;
				this.OnPropertyChanged("gate");
			}
		}
		public string Mode
		{
			get
			{
				return Mode_value;
			}
			set
			{
				this.Mode_value = value;
				this.OnPropertyChanged("Mode");
			}
		}
		public string TZ_string
		{
			get
			{
				return TZ_string_value;
			}
			set
			{
				this.TZ_string_value = value;
				this.OnPropertyChanged("TZ_string");
			}
		}
		public string NTP_server_string
		{
			get
			{
				return NTP_server_string_value;
			}
			set
			{
				this.NTP_server_string_value = value;
				this.OnPropertyChanged("NTP_server_string");
			}
		}
		public string DateTime_string
		{
			get
			{
				return DateTime_string_value;
			}
			set
			{
				this.DateTime_string_value = value;
				this.OnPropertyChanged("DateTime_string");
			}
		}

		public SolidColorBrush GWledColor
		{
			get
			{
				return GWledColor_value;
			}
			set
			{
				this.GWledColor_value = value;
				this.OnPropertyChanged("GWledColor");
			}
		}
		public SolidColorBrush SLVledColor
		{
			get
			{
				return SLVledColor_value;
			}
			set
			{
				this.SLVledColor_value = value;
				this.OnPropertyChanged("SLVledColor");
			}
		}

		public ushort TimeOutConfigMode
		{
			get
			{
				return TimeOutConfigMode_value;
			}
			set
			{
				this.TimeOutConfigMode_value = value;
				this.OnPropertyChanged("TimeOutConfigMode");
			}
		}

		public ushort DataLogInterval
		{
			get
			{
				return DataLogInterval_value;
			}
			set
			{
				this.DataLogInterval_value = value;
				this.OnPropertyChanged("DataLogInterval");
			}
		}

        public short ZoneTime
        {
            get
            {
                return ZoneTime_value;
            }
            set
            {
                this.ZoneTime_value = value;
                this.OnPropertyChanged("ZoneTime");
            }
        }

        public short Threshold
        {
            get
            {
                return Threshold_value;
            }
            set
            {
                this.Threshold_value = value;
                this.OnPropertyChanged("Threshold");
            }
        }
        public ushort Gain
        {
            get
            {
                return Gain_value;
            }
            set
            {
                this.Gain_value = value;
                this.OnPropertyChanged("Gain");
            }
        }

        public bool Cmd
        {
			get
			{
				return Cmd_value;
			}
			set
			{
				this.Cmd_value = value;
				this.OnPropertyChanged("Cmd");
			}
		}

		public bool DSTsaving
		{
			get
			{
				return DSTsaving_value;
			}
			set
			{
				this.DSTsaving_value = value;
				this.OnPropertyChanged("DSTsaving");
			}
		}

		public string version
		{
			get
			{
				return Version_value;
			}
			set
			{
				this.Version_value = value;
				this.OnPropertyChanged("version");
			}
		}

		public int Id
		{
			get
			{
				return Id_value;
			}
			set
			{
				this.Id_value = value;
				this.OnPropertyChanged("Id");
			}
		}
		public int SlvId
		{
			get
			{
				return SlvId_value;
			}
			set
			{
				this.SlvId_value = value;
				this.OnPropertyChanged("SlvId");
			}
		}
		public int Nslv
		{
			get
			{
				return Nslv_value;
			}
			set
			{
				this.Nslv_value = value;
				this.OnPropertyChanged("Nslv");
			}
		}
		public int N_lora_fail
		{
			get
			{
				return N_lora_fail_value;
			}
			set
			{
				this.N_lora_fail_value = value;
				this.OnPropertyChanged("N_lora_fail");
			}
		}

		// Constructor
		public bool gwStatusEnable = true;
		// ip, id, login, pass, GWs list file
		public GWitem(string ip, string usr, string pss, int id, string gWs_list_file)
		{
			// The assignments go through the wrapper properties, so PropertyChanged fires even
			// during construction.
			this.ip_addr = ip;
			this.Id = id;
			this.user = usr;
			this.pass = pss;
			this.GWs_list_file = gWs_list_file;

			// Two Modbus operation objects share the gateway address but are given different
			// clients, built with 5020 and 5030; all reads and writes in this class use MB_op.
			this.MB_op = new ModbusOp(ip);
			this.MB_op.MBtcpClient = new modbusTcpClient(5020);

			this.MB_op_bridge = new ModbusOp(ip);
			this.MB_op_bridge.MBtcpClient = new modbusTcpClient(5030);
			
			this.cbLinkedList = new ObservableCollection<CBitem>();
			this.cbList = new List<CBitem>();
			// Gray is the initial gateway LED colour, before any status has been read.
			GWledColor = Brushes.Gray;
			this.gwStatus = new GWstatus();
		}

		// **************************************
		// Functions 
		// **************************************

		/// <summary>
		/// Write single holding register
		/// </summary>
		/// <param name="buff"></param>
		/// <param name="mbAddr"></param>
		/// <param name="name"></param>
		/// <returns></returns>
		internal string cmd_to_GW(ushort[] buff, ushort mbAddr, string name)
		{
			// Without MB_op the command is not sent, and a message naming the gateway is returned
			// instead.
			if (this.MB_op == null)
			{
				return name + " ... " + this.ip_addr + "MB_op is null!";
			}
			else
				return this.MB_op.MB_write(mbAddr, buff, false, null, 1);
		}

        /// <summary>
        /// Uses a fresh ProcItem that carries over only the name, progress and worker, so the
        /// caller's MbAddr, N_regs and Buff are left untouched.
        /// </summary>
        public void setConfigMode(ProcItem p)
        {
            ProcItem pp = new ProcItem(p.Name);
            pp.Progress = p.Progress;
            pp.Worker = p.Worker;
            GWitem gw = this;

            // The current configuration block (5 registers) is read first, and Mode is then
            // checked so that the write is skipped when the gateway already reports "Config".
            pp.MbAddr = MBaddr.REG_CFG_SYS; //read
            pp.N_regs = 5;
            Process_GWs.read_from_GW(pp, gw);

            if (!gw.Mode.Equals("Config"))
            {
                pp.Buff = new ushort[1];
                pp.Buff[0] = 1;   //set Config mode
                // After writing 1 to REG_CFG_SYS, the block is read again so the item reflects the
                // gateway's state after the switch.
                Process_GWs.write_to_GW(pp, gw);
                Process_GWs.read_from_GW(pp, gw);
            }
        }
        /// <summary>
        /// Same switch without the read-and-check steps: writes 1 unconditionally with 0 as the
        /// final argument and returns MB_write's result.
        /// </summary>
        public string setConfigMode()
        {
            ushort[] buff = new ushort[1];
            buff[0] = 1;   //set Config mode
            string e = MB_op.MB_write(MBaddr.REG_CFG_SYS, buff, false, null, 0);
            return e;
        }

		// Wait for a change in lora_updating read from modbus
		public void wait_lora_updating()
		{
			// Forces the flag to 1 so the loop runs at least once; it exits after a status read
			// returns lora_updating other than 1, or when a status read fails, leaving it at 1.
			this.gwStatus.lora_updating = 1;
			while (this.gwStatus.lora_updating == 1)
			{
				System.Threading.Thread.Sleep(500);
				// Turns the slave LED orange once per second-long loop pass while the update is
				// still in progress.
				SLVledColor = Brushes.Orange;
				System.Threading.Thread.Sleep(500);
				// A failed read ends the wait, since the gateway can no longer report a change.
				if (this.getGWstatus() != null)
					break;
			}
		}

		/// <summary>
		/// Get all GWstatus register fields
		/// </summary>
		/// <returns></returns>
		public string getGWstatus()
		{
			string e = null;
			if (this.MB_op != null)
			{
				ushort[] gwstat = null;
				// Reads six registers: word 0 packs flags and status fields, word 1 is the slave
				// id, and words 2 to 5 carry the MAC.
				gwstat = this.MB_op.MB_read(MBaddr.GW_DATA_TO_FE, 6, false, null, 0);
				if (gwstat != null)
				{
					// The three modified flags are OR-ed in, so once a read sees one set it stays
					// true here until other code clears it.
					gwStatus.CBT_modified |= (gwstat[0] & 0x0010) != 0;
					gwStatus.CBCONF_modified |= (gwstat[0] & 0x0020) != 0;
					gwStatus.LST_modified |= (gwstat[0] & 0x0040) != 0;
					// Bit layout of word 0: bits 0-3 lora_updating, 4-6 the modified flags, 7-10
					// GW_status, 11-13 SNTP_status; e.g. 0x0891 gives lora_updating 1,
					// CBT_modified true, GW_status 1, SNTP_status 1.
					gwStatus.GW_status = (ushort)((gwstat[0] >> 7) & 0x000f);
					gwStatus.lora_updating = (ushort)(gwstat[0] & 0x0f);
					gwStatus.SNTP_status = (ushort)((gwstat[0] >> 11) & 0x07);

					// The MAC is printed high byte first, starting from word 5 and ending at word
					// 2; e.g. word 5 = 0x0A1B starts the string with "0A.1B".
					gwStatus.mac = String.Format("{0:X2}.{1:X2}.{2:X2}.{3:X2}.{4:X2}.{5:X2}.{6:X2}.{7:X2}", gwstat[5] >> 8, gwstat[5] & 0xFF, gwstat[4] >> 8, gwstat[4] & 0xFF, gwstat[3] >> 8, gwstat[3] & 0xFF, gwstat[2] >> 8, gwstat[2] & 0xFF);
					gwStatus.slId = gwstat[1].ToString();
				}
				else
				{
					e = "getGWstatus() READ FAIL! " + ip_addr;
				}
			}
			else
			{
				e = "getGWstatus() ... MB_op is null! " + ip_addr;
			}
			return e;
		}
		
		/// <summary>
		/// Get CB holding registers CBT table (ssD and ssX tables from SLV) and store it in file: ip_addr.CBT
		/// </summary>
		/// <returns></returns>
		public string Get_CB_table(string dirPath)
		{
			// Rebuilds cbList from scratch, reading one 20-register entry per slave, and
			// optionally saves it as <ip_addr>.CBT inside dirPath.
			ushort[] gwRegs = null;
			int i;
			CBitem cb;
			string err = null;
			cbList.Clear();
			for (i = 0; i < this.Nslv; i++)
			{
				// The same address is read once per slave; the first failed read returns an error
				// at once, leaving cbList partly filled.
				gwRegs = this.MB_op.MB_read(MBaddr.READ_ITEM_CB_TABLE, 20, false, null, 1);
				if (gwRegs != null)
				{
					cb = new CBitem();
					cb.updateFromBytes(gwRegs);
					// Entries with id 0 are dropped; any drop makes the count check below fail.
					if (cb.id != 0)
						cbList.Add(cb);
				}
				else
				{
					err = "Get_CB_table() READ FAIL! " + ip_addr;
					return err;
				}
				Thread.Sleep(100);
			}
			// A count mismatch discards the whole table and sets Nslv to 0, so later per-slave
			// loops do nothing.
			if (this.Nslv != cbList.Count)
			{
				cbList.Clear();
				this.Nslv = 0;
				err = "Get_CB_table() READ FAIL! ((Nslv != cbList.count)) " + ip_addr;
			}
			else
			{
				// Sorts ascending by id, using the id difference as the comparison result.
				cbList.Sort((x, y) => x.id - y.id);
				if (dirPath != null)
				{
					try
					{
                        // The previous .CBT file is first copied into a backup subfolder; any
                        // failure here, such as there being no previous file, is ignored. This
                        // path is built by plain concatenation, so dirPath needs a trailing
                        // separator here.
                        File.Copy(dirPath + ip_addr + ".CBT", dirPath + "backup/" + ip_addr + ".CBT", true);
                    }
                    catch
                    {
					}
					using (StreamWriter outputFile = new StreamWriter(Path.Combine(dirPath, ip_addr + ".CBT")))
					{
						foreach (CBitem c in cbList)
						{
							var l = c.mac.Replace(".", "");
							// One line per slave: id right-aligned in 2 characters (e.g. " 3"),
							// the MAC without dots, rawBits as 8 hex digits, then the remaining
							// numbers padded to widths 3, 4, 7, 3 and 3.
							string m = String.Format("{0,2} {1} {2:X8} {3,3} {4,4} {5,7} {6,3} {7,3} ",
								c.id,
								l,
								c.loConf.rawBits,
								c.loConf.PreamLength,
								c.loConf.FixedPkLength,
								c.loConf.Frq,
								c.template,
								c.chann_count
								);
							outputFile.WriteLine(m);
						}
					}
				}
			}
			return err;
		}

		/// <summary>
		/// Upload WEBDOM gateway service file to Gateway
		/// </summary>
		/// <returns></returns>
		public string upload_service_file()
		{
			string result = null;
			string sshTargetDir;

			try
			{
				// Installing into the systemd folder uses root credentials held in this method,
				// not the item's user and pass.
				string usr = "root";
				string passW = "<ROOT_PASSWORD>";

				using (SftpClient sftpClient = new SftpClient(this.ip_addr, usr, passW))
				{
					sftpClient.Connect();

					// The unit file is taken from the GWs_service folder under the application's
					// base directory; any exception, including a missing local file, becomes the
					// returned message.
					var localFilename = System.AppDomain.CurrentDomain.BaseDirectory + "GWs_service\\calrirel-gateway.service";

					// Copy file to services folder
					sshTargetDir = "/etc/systemd/system/calrirel-gateway.service";
					using (FileStream fs1 = File.OpenRead(localFilename))
						sftpClient.UploadFile(fs1, sshTargetDir);

					sftpClient.Disconnect();
				}
			}
			catch (Exception ex)
			{
				return "Executing upload_service_file() to " + ip_addr + " : " + ex.Message;
			}
			return result;
		}

		/// <summary>
		/// Execute ssh command to GW with or without admin user
		/// </summary>
		/// <param name="s_cmd"></param>
		/// <param name="as_root">true for root</param>
		/// <returns></returns>
		public string Execute_SSH_command(string s_cmd, bool as_root)
		{
			string usr = this.user;
			string passW = this.pass;


			try
			{
				// as_root swaps in the root account; otherwise the item's stored user and pass are
				// used.
				if(as_root)
				{ 
				usr = "root";
				passW = "<ROOT_PASSWORD>";
				}
				using (SshClient sshClient = new SshClient(ip_addr, usr, passW))
				{
					sshClient.Connect();
					var ssh_res = sshClient.CreateCommand(s_cmd);
					// A command still running after 10 seconds times out; the resulting exception
					// is turned into the returned message.
					ssh_res.CommandTimeout = TimeSpan.FromSeconds(10);
					var result = ssh_res.Execute();
					sshClient.Disconnect();
					// Any non-empty standard error output counts as failure, even if the command
					// also produced output.
					if (ssh_res.Error != null)
					{
						if(ssh_res.Error !="")
							return usr + "@" + ip_addr + " > " + s_cmd + " : " + ssh_res.Error;
					}

					// Only this exact command string triggers the side effect: Mode becomes "ON"
					// when the process list output mentions beagle, else "OFF".
					if (s_cmd == "ps -A | grep beagle*")
					{
						if (result.Contains("beagle"))
						{ Mode = "ON";} 
						else
						{ Mode = "OFF"; }
					}
					return null;
				}
			}
			catch (Exception ex)
			{
				return "Executing '" + s_cmd + " to " + ip_addr + "'\r" + ex.Message;
			}
		}

		/// <summary>
		/// Update GWs_list_file file with new ip and/or passw
		/// </summary>
		/// <param name="new_ip"></param>
		/// <param name="new_pass"></param>
		/// <returns></returns>
		public string Update_GWS_list_file(string new_ip, string new_pass)
		{
			string[] words = null;
			string err = null;

			// Every line whose first word equals the current ip_addr is rewritten as three words;
			// the second word is kept and any further words are dropped. ip_addr on this item is
			// not changed here.
			string[] lines = File.ReadAllLines(GWs_list_file);
			for (int i = 0; i < lines.Length; i++)
			{
				string line = lines[i];
				{
					words = line.Split(' ');
					if (words[0] == ip_addr)
					{
						if (new_pass != null) words[2] = new_pass;
						if (new_ip != null)   words[0] = new_ip;
						lines[i] = words[0] + " " + words[1] + " " + words[2];
					}
				}
			}
			File.WriteAllLines(GWs_list_file, lines);
			return err;
		}

		// Quote a value for the remote shell
		private static string ShellQuote(string s)
		{
			// Wraps the value in single quotes and turns each embedded quote into '\'' so the
			// shell reads it literally; e.g. it's becomes 'it'\''s', and null becomes ''.
			return "'" + (s ?? "").Replace("'", "'\\''") + "'";
		}

		/// <summary>
		/// Change password for current user with <new pass>
		/// </summary>
		/// <param name="new_pass"></param>
		/// <returns></returns>
		public string Change_user_password(string new_pass)
		{
			string str1 = null;
			try
			{
				using (SshClient sshClient = new SshClient(ip_addr, user, pass))
				{
					sshClient.Connect();
					// The old password and the new one twice are piped to passwd as its three
					// prompted answers.
					str1 = "printf '%s\\n%s\\n%s\\n' " + ShellQuote(pass) + " " + ShellQuote(new_pass) + " " + ShellQuote(new_pass) + " | passwd";
					var ssh_res = sshClient.CreateCommand(str1);
					var result = ssh_res.Execute();
					sshClient.Disconnect();
					if (ssh_res.Error != null)
					{
						if (ssh_res.Error != "")
						{
							// passwd reports on standard error, so success is recognised only by
							// this exact text; any other wording is returned as an error.
							if (ssh_res.Error == "Current password: New password: Retype new password: passwd: password updated successfully\n")
							{
								// The list file is updated before pass, because
								// Update_GWS_list_file matches lines by ip_addr, not by password.
								Update_GWS_list_file(null, new_pass);
								pass = new_pass;
								return "Password to " + ip_addr + " OK.";
							}
							else
								return user + "@" + ip_addr + " > " + str1 + " : " + ssh_res.Error;
						}
					}
					else
					{
						return null;
					}
				}
			}
			catch (Exception ex)
			{
				return "Executing '" + str1 + "to " + ip_addr + "'\r" + ex.Message;
			}
			return null;
		}

		/// <summary>
		/// ONLY apply to GW version > 2063 
		/// This GW should have some slaves attached
		/// </summary>
		/// <returns></returns>
		public string Read_GW_SLV_holding_registers()
		{
			ushort[] r = null;
			int i;
			CBitem cb;
			string err = null;
			cbList.Clear();
			for (i = 0; i < this.Nslv; i++)
			{
				// Each slave is addressed by its own id, cast to a byte, when reading its 39
				// registers; a failure stops the loop, and earlier slaves keep their updated
				// values.
				r = this.MB_op.MB_read(57621, 39, false, null, (byte)cbLinkedList[i].id);
				if (r != null)
				{
					cb = cbLinkedList[i];
					cb.updateHoldingFromBytes(r);
				}
				else
				{
					err = "Read_GW_SLV_holding_registers() READ FAIL! " + ip_addr;
					return err;
				}
				Thread.Sleep(100);
			}
			return err;
		}

		/// <summary>
		/// Write System Command to GW:	reset gw
		/// </summary>
		internal string Reset_GW()
		{
			ushort[] buff = new ushort[1];
			if (this.MB_op == null)
			{
				return "Reset_GW() ... " + ip_addr + "MB_op is null!";
			}
			else
			{
				// Writes the reset code into the command register, with 1 as the final argument.
				buff[0] = MBaddr.CMD_RESET;
				return this.MB_op.MB_write(MBaddr.CMD, buff, false, null, 1);
			}
		}

		/// <summary>
		/// Save GW NVM, local_vars and cb_local_vars tables
		/// </summary>
		internal string Save_GW_NVM()
		{
			ushort[] buff = new ushort[1];
			if (this.MB_op == null)
			{
				return "Save_GW_NVM() ... " + ip_addr + "MB_op is null!";
			}
			else
			{
				// Writing 1 to REG_GW_CMD is the save command here.
				buff[0] = 1;
				return this.MB_op.MB_write(MBaddr.REG_GW_CMD, buff, false, null, 1);
			}
		}
		internal string set_ssx_id_mac(byte cbId, byte[] mac)
		{
			// Five registers: register 0 holds cbId, and registers 1-4 receive the 8 MAC bytes; on
			// a little-endian host mac[0] becomes the low byte of register 1.
			ushort[] buff = new ushort[5];
			if (this.MB_op == null)
			{
				return "set_ssx_id_mac()... " + ip_addr + "MB_op is null!";
			}
			else
			{
				buff[0] = cbId;
				// The offset and count are in bytes, so offset 2 skips register 0; mac must hold
				// at least 8 bytes or the copy throws.
				Buffer.BlockCopy(mac, 0, buff, 2, 8);
				return this.MB_op.MB_write(MBaddr.SLV_ID_MAC, buff, false, mac, cbId);
			}
		}

		/// <summary>
		/// Copy file to WEBDOM GW
		/// </summary>
		/// <param name="localFilename"></param>
		/// <returns>error msg</returns>
		public string Copy_file_FTP(string localFilename)
		{
			try
			{
				using (SftpClient sftpClient = new SftpClient(ip_addr, user, pass))
				{
					sftpClient.Connect();

					// Installs the firmware with a one-deep backup: the old backup is deleted, the
					// current file is renamed to .backup, then the new file is uploaded.
					var uploadfile = "/home/debian/workspace/beagle_gateaway";

					using (FileStream fs = File.OpenRead(localFilename))
					{
						// Delete old backup file
						try
						{
							sftpClient.DeleteFile("/home/debian/workspace/beagle_gateaway.backup");
						}
						catch
						{
						}

						//Rename beagle_gateaway => beagle_gateaway.backup; on the first install there is none
						try
						{
							sftpClient.RenameFile("/home/debian/workspace/beagle_gateaway",
													"/home/debian/workspace/beagle_gateaway.backup");
						}
						catch (SftpPathNotFoundException)
						{
						}

						// Install new firmware
						sftpClient.UploadFile(fs, uploadfile);
						// Sets the permissions of the uploaded file.
						sftpClient.ChangePermissions(uploadfile, 775);
					}
					sftpClient.Disconnect();
				}
			}
			catch (SshConnectionException)
			{
				return("Cannot connect to the server.");
			}
			catch (SocketException)
			{
				return("Unable to establish the socket.");
			}
			catch (Renci.SshNet.Common.SshAuthenticationException)
			{
				return("Authentication of SSH session failed.");
			}
			return null;
		}
		/// <summary>
		/// Copy ssx files to WEBDOM GW (delete old)
		/// </summary>
		/// <param name="localDir"></param>
		/// <returns>error msg</returns>
		public string Copy_jsons_files_FTP(string localDir)
		{
			try
			{
				using (SftpClient sftpClient = new SftpClient(ip_addr, user, pass))
				{
				// Only files directly inside localDir are uploaded; subfolders are not walked.
				var dir = new DirectoryInfo(localDir);

				var files = dir.GetFiles();
					sftpClient.Connect();

					// Delete all ssx.json files
					try
					{
						// Remote files whose names start with "ssx" and are longer than three
						// characters are removed first; a failed listing or delete is ignored and
						// the upload still proceeds.
						var dir_collection = sftpClient.ListDirectory(@"/home/debian/device");
						foreach (Renci.SshNet.Sftp.SftpFile c in dir_collection)
						{
							if (c.Name.Length > 3)
							{
								if (c.Name.Substring(0, 3) == "ssx")
								{
									sftpClient.DeleteFile(c.FullName);
								}
							}
						}
					}
					catch
					{
					};

					// upload json files
					foreach (var f in files)
					{
						// Each file keeps its local name in /home/debian/device, overwriting any
						// file with the same name.
						var uploadfile = @"/home/debian/device/" + f.Name;
						using (FileStream fs = File.OpenRead(localDir + "/" + f.Name))
							sftpClient.UploadFile(fs, uploadfile);
					}
					sftpClient.Disconnect();
				}
			}
			catch (SshConnectionException)
			{
				return("Cannot connect to the server.");
			}
			catch (SocketException)
			{
				return("Unable to establish the socket.");
			}
			catch (Renci.SshNet.Common.SshAuthenticationException)
			{
				return("Authentication of SSH session failed.");
			}
			return null;
		}
	}
}
