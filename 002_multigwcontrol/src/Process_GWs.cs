/*
 * Runs single operations against one gateway for a progress-reporting worker. Each method takes a
 * ProcItem, which carries the worker, a register address or count, a buffer or text argument and a
 * progress counter, and a GWitem for the gateway. It calls one Modbus, command, password or file
 * operation on the GWitem, sets the gateway's LED brush to orange while busy and to a green or red
 * shade for the outcome, and reports a LogParams line. The final report increments proc.Partial,
 * while intermediate reports pass it unchanged. The called operations are treated as returning
 * null on success and error text otherwise, except Change_user_password, whose text counts as
 * success when it contains "OK".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace multi_gw_control
{
    //----------------------------------------------------------------------
    // Process GW functions.
    //----------------------------------------------------------------------
    public static class Process_GWs
    {
        /// <summary>
        /// Reads N_regs words at MbAddr and, depending on the address, decodes them into gateway
        /// fields. An address not listed only updates the LED. A failed read logs red failure text,
        /// and a successful one logs null text.
        /// </summary>
        public static void read_from_GW(ProcItem proc, GWitem it)
        {
            var worker     = proc.Worker;
            var addr   = proc.MbAddr;
            var num_regs     = proc.N_regs;
            var name = proc.Name;

            ushort[] reg_values = null;
            string? ret_str = null;
            SolidColorBrush resp_color = Brushes.Green;


            it.GWledColor = Brushes.Orange;
            // The progress value -1 logs the request without moving the counter.
            worker.ReportProgress(-1, new LogParams("read_from_GW: addr: " + addr.ToString() + ". Nregs: " + num_regs.ToString(), Brushes.Orange));
            reg_values = it.MB_op.MB_read(addr, num_regs);

            if (reg_values == null)
            {
                ret_str = name + " FAIL. GW: " + it.Id;

                it.GWledColor = resp_color = Brushes.Red;
            }
            else
            {
                it.Cmd = true;
                it.GWledColor = resp_color = Brushes.LightGreen;
                switch(addr)
                {
                    case MBaddr.REG_GW_CFG:
                        // Word 0 indexes the names, so 0 gives "DataLog" and 1 gives "Config". Any
                        // other value throws IndexOutOfRangeException, and the catch shows the
                        // number instead. Word 1 is not read.
                        string[] mode_ar = { "DataLog", "Config" };
                        try
                        {
                            it.Mode = mode_ar[reg_values[0]];
                        }
                        catch (Exception)
                        {
                            it.Mode = reg_values[0].ToString() ?? "";
                        }
                        it.DataLogInterval = reg_values[2];
                        it.TimeOutConfigMode = reg_values[3];
                        it.N_lora_fail = reg_values[4];
                        break;
                    case MBaddr.REG_VERSION:
                        // The version word holds tenths, so 23 becomes "2.3".
                        it.version = String.Format("{0}.{1}", reg_values[0] / 10, reg_values[0] % 10);
                        break;
                    case MBaddr.REG_GW_TIME_ZONE_PRESENT:
                        it.TZ_string = Utils.UshortArrayToString(reg_values);
                        break;
                    case MBaddr.REG_GW_DATE_TIME:
                        // The clock block is laid out as day, month, year, hour, minute, second.
                        // An out-of-range field, such as a clock that reads zero, is logged as a
                        // failure of this gateway.
                        try
                        {
                            // DateTime takes year, month and day first, so the words are reordered
                            // as 2, 1, 0 and then 3, 4, 5. The year word is used exactly as read.
                            DateTime dt = new DateTime(reg_values[2], reg_values[1], reg_values[0], reg_values[3], reg_values[4], reg_values[5], 0);
                            it.DateTime_string = dt.ToString("dd/MM/yy HH:mm:ss");
                        }
                        catch (ArgumentOutOfRangeException ex)
                        {
                            ret_str = name + " FAIL. GW: " + it.Id + ". " + ex.Message;
                            it.GWledColor = resp_color = Brushes.Red;
                        }
                        break;
                    case MBaddr.REG_GW_IP_CFG:
                        // Each word holds two octets with the low byte first, so the word 0x0201
                        // gives "1.2". Words 0–1, 2–3 and 4–5 build the address, the mask and the
                        // gate.
                        it.ip = (reg_values[0] & 0x00ff).ToString() + "." + (reg_values[0] >> 8).ToString() + "." + (reg_values[1] & 0x00ff).ToString() + "." + (reg_values[1] >> 8).ToString();
                        it.mask = (reg_values[2] & 0x00ff).ToString() + "." + (reg_values[2] >> 8).ToString() + "." + (reg_values[3] & 0x00ff).ToString() + "." + (reg_values[3] >> 8).ToString();
                        it.gate = (reg_values[4] & 0x00ff).ToString() + "." + (reg_values[4] >> 8).ToString() + "." + (reg_values[5] & 0x00ff).ToString() + "." + (reg_values[5] >> 8).ToString();
                        break;
                    case MBaddr.REG_GW_NTP_SERVER:
                        it.NTP_server_string = Utils.UshortArrayToString(reg_values);
                        break;

                }


            }
            worker.ReportProgress(++proc.Partial, new LogParams(ret_str, resp_color));
        }
        /// <summary>
        /// Writes proc.Buff at MbAddr. On success after a write to REG_GW_IP_CFG, three follow-up
        /// steps run, and their texts become the log line. The line stays green whatever those
        /// texts say.
        /// </summary>
        public static void write_to_GW(ProcItem proc, GWitem it)
        {
            var worker     = proc.Worker;
            var buff  = proc.Buff;
            var addr   = proc.MbAddr;
            string? ret_str = null;
            SolidColorBrush resp_color = Brushes.Green;


            ret_str = it.MB_op.MB_write(addr, buff, false);

            if (ret_str != null)
            {
                it.GWledColor = Brushes.Red;
                resp_color = Brushes.Red;
            }
            else
            {

                resp_color = Brushes.Green;
                it.GWledColor = Brushes.LightGreen;
                it.Cmd = true;
                if (addr == MBaddr.REG_GW_IP_CFG)    // if write net parameters
                {
                    // Rebuilds the first address from the written buffer with the same
                    // low-byte-first order, so the gateway list file gets the new value.
                    var ip = (buff[0]   & 0xff).ToString() + "." + (buff[0] >> 8).ToString() + "." + (buff[1] & 0xff).ToString() + "." + (buff[1] >> 8).ToString();

                    // ret_str is null at this point, and C# concatenation treats null as empty, so
                    // the result is just the follow-up texts. Each step runs even when an earlier
                    // one returned text.
                    ret_str += it.Update_GWS_list_file(ip, null);
                    ret_str += it.Save_GW_NVM();
                    ret_str += it.Execute_SSH_command("systemctl restart calrirel-gateway.service", true);
                }
            }
            worker.ReportProgress(++proc.Partial, new LogParams(ret_str, resp_color, proc));
        }
        /// <summary>
        /// Reads the one-word item count at N_ITEMS_CB_TABLE into Nslv, logs a blue notice without
        /// counting it, and then fetches the table using proc.Str_aux.
        /// </summary>
        public static void get_CBTB(ProcItem proc, GWitem it)
        {
            ushort[] reg_values;
            string? ret_str = null;
            SolidColorBrush resp_color = Brushes.Green;


            var worker = proc.Worker;

            try
            {

                it.GWledColor = Brushes.Orange;

                reg_values = it.MB_op.MB_read(MBaddr.N_ITEMS_CB_TABLE, 1);


                if (reg_values != null)
                {
                    ret_str = String.Format("CBTB GW {0}, {1} elements...", it.Id, reg_values[0]);

                    worker.ReportProgress(proc.Partial, new LogParams(ret_str, Brushes.Blue, proc));
                    it.Nslv = reg_values[0];

                    ret_str = it.Get_CB_table(proc.Str_aux);
                    if (ret_str != null)
                        it.GWledColor = resp_color = Brushes.Red;
                    else
                    {

                        it.GWledColor = Brushes.Green;
                    }
                }
                else
                {
                    ret_str = "Getting CB table, getting N_ITEMS_CB_TABLE... FAIL!" + it.ip_addr;
                    it.GWledColor = resp_color = Brushes.Red;
                }


                worker.ReportProgress(++proc.Partial, new LogParams(ret_str, resp_color, proc));



            }
            catch (Exception ex)
            {
                // A cancelled or aborted step returns without a report, so Partial is not
                // incremented for it.
                if (ex is System.Threading.ThreadAbortException || ex is OperationCanceledException)
                {

                    return;
                }

                worker.ReportProgress(++proc.Partial, new LogParams("get_CBTB() error: " + ex.Message, Brushes.Red, proc));
            }


        }

        /// <summary>
        /// Runs the text in proc.Str_aux as a command on the gateway, passing proc.AsSudo through.
        /// Returned text marks a failure.
        /// </summary>
        public static void execute_ssh_command(ProcItem proc, GWitem it)
        {
            string? ret_str = null;
            SolidColorBrush resp_color = Brushes.Green;


            var worker = proc.Worker;

            try
            {

                it.GWledColor = Brushes.Orange;


                ret_str = it.Execute_SSH_command(proc.Str_aux, proc.AsSudo);

                if (ret_str != null)
                    it.GWledColor = resp_color = Brushes.Red;
                else
                {

                    it.GWledColor = Brushes.Green;
                }



                worker.ReportProgress(++proc.Partial, new LogParams(ret_str, resp_color, proc));



            }
            catch (Exception ex)
            {
                if (ex is System.Threading.ThreadAbortException || ex is OperationCanceledException)
                {

                    return;
                }

                worker.ReportProgress(++proc.Partial, new LogParams("execute_ssh_command() error: " + ex.Message, Brushes.Red, proc));
            }


        }

        /// <summary>
        /// Null or text containing "OK" counts as success and anything else as failure. For null
        /// the log brush stays at its Green default.
        /// </summary>
        public static void Ghange_GWs_password(ProcItem proc, GWitem it)
        {
            string? ret_str = null;
            SolidColorBrush resp_color = Brushes.Green;


            var worker = proc.Worker;

            try
            {

                it.GWledColor = Brushes.Orange;


                ret_str = it.Change_user_password(proc.Str_aux);

                if (ret_str != null)
                {
                    if(ret_str.Contains("OK"))
                    {
                        it.GWledColor = resp_color = Brushes.Green;
                    }
                    else
                    {

                        it.GWledColor = resp_color = Brushes.Red;
                    }
                }
                else
                {
                    it.GWledColor = Brushes.Green;
                }



                worker.ReportProgress(++proc.Partial, new LogParams(ret_str, resp_color, proc));



            }
            catch (Exception ex)
            {
                if (ex is System.Threading.ThreadAbortException || ex is OperationCanceledException)
                {

                    return;
                }

                worker.ReportProgress(++proc.Partial, new LogParams("Ghange_GWs_password() error: " + ex.Message, Brushes.Red, proc));
            }


        }
        /// <summary>
        /// Calls the gateway's service upload. Returned text turns the LED and the log line red,
        /// and exceptions are reported like those of the other steps.
        /// </summary>
        public static void upload_service_file(ProcItem proc, GWitem it)
        {
            string? ret_str = null;
            SolidColorBrush resp_color = Brushes.Green;


            var worker = proc.Worker;

            try
            {

                it.GWledColor = Brushes.Orange;


                ret_str = it.upload_service_file();
                if (ret_str != null)
                    it.GWledColor = resp_color = Brushes.Red;
                else
                {

                    it.GWledColor = Brushes.Green;
                }



                worker.ReportProgress(++proc.Partial, new LogParams(ret_str, resp_color, proc));



            }
            catch (Exception ex)
            {
                if (ex is System.Threading.ThreadAbortException || ex is OperationCanceledException)
                {

                    return;
                }

                worker.ReportProgress(++proc.Partial, new LogParams("execute_ssh_command() error: " + ex.Message, Brushes.Red, proc));
            }


        }

        /// <summary>
        /// The first report carries null text in blue only to show that the step has started.
        /// Partial is not incremented until the copy of proc.Str_aux has finished.
        /// </summary>
        public static void upload_GW_firmware(ProcItem proc, GWitem it)
        {
            string? ret_str = null;
            SolidColorBrush resp_color = Brushes.Green;


            var worker = proc.Worker;

            try
            {

                it.GWledColor = Brushes.Orange;

                worker.ReportProgress(proc.Partial, new LogParams(ret_str, Brushes.Blue, proc));

                ret_str = it.Copy_file_FTP(proc.Str_aux);


                if (ret_str != null)
                    it.GWledColor = resp_color = Brushes.Red;
                else
                {

                    it.GWledColor = Brushes.Green;
                }



                worker.ReportProgress(++proc.Partial, new LogParams(ret_str, resp_color, proc));



            }
            catch (Exception ex)
            {
                if (ex is System.Threading.ThreadAbortException || ex is OperationCanceledException)
                {

                    return;
                }

                worker.ReportProgress(++proc.Partial, new LogParams("upload_GW_firmware() error: " + ex.Message, Brushes.Red, proc));
            }


        }

        /// <summary>
        /// Uses the same count read as get_CBTB to set Nslv, then reads the slaves' holding
        /// registers. A failed count read logs the gateway's ip_addr.
        /// </summary>
        public static void get_holding_values (ProcItem proc, GWitem it)
        {
            ushort[] reg_values;
            string? ret_str = null;
            SolidColorBrush resp_color = Brushes.Green;


            var worker = proc.Worker;

            try
            {

                it.GWledColor = Brushes.Orange;

                reg_values = it.MB_op.MB_read(MBaddr.N_ITEMS_CB_TABLE, 1);
            

                if (reg_values != null)
                {
                    ret_str = String.Format("Holding registers from GW {0}, {1} elements...", it.Id, reg_values[0]);

                    worker.ReportProgress(proc.Partial, new LogParams(ret_str, Brushes.Blue, proc));
                    it.Nslv = reg_values[0];

                    ret_str = it.Read_GW_SLV_holding_registers();


                    if (ret_str != null)
                        it.GWledColor = resp_color = Brushes.Red;
                    else
                    {

                        it.GWledColor = Brushes.Green;
                    }
                }
                else
                {
                    ret_str = "Getting Slaves Holding registers, getting N_ITEMS_CB_TABLE... FAIL! " + it.ip_addr;
                    it.GWledColor = resp_color = Brushes.Red;
                }


                worker.ReportProgress(++proc.Partial, new LogParams(ret_str, resp_color, proc));



            }
            catch (Exception ex)
            {
                if (ex is System.Threading.ThreadAbortException || ex is OperationCanceledException)
                {

                    return;
                }

                worker.ReportProgress(++proc.Partial, new LogParams("get_holding_values() error: " + ex.Message, Brushes.Red, proc));
            }


        }

        /// <summary>
        /// Reads 40-word blocks from one address again and again, and each reply becomes the next
        /// Tz_list entry. The loop ends when a reply converts to an empty string, which is still
        /// added, or when a read fails, which is reported red. Each non-empty entry produces one
        /// uncounted report and one counted report.
        /// </summary>
        public static void get_timeZoneList(ProcItem proc, GWitem it)
        {
            // A non-null starting array makes the loop body run at least once.
            ushort[] ?reg_values = new ushort[1];
            string? ret_str = null;
            SolidColorBrush resp_color = Brushes.Green;


            var worker = proc.Worker;

            try
            {

                it.GWledColor = Brushes.Orange;
                // Clearing first keeps a repeated run from appending to an earlier list.
                proc.Tz_list.Clear();

                while (reg_values != null)
                {
                    reg_values = it.MB_op.MB_read(MBaddr.REG_GW_TIME_ZONE, 40);

                    if (reg_values != null)
                    {
                        var txt = Utils.UshortArrayToString(reg_values);
                        proc.Tz_list.Add(txt);

                        if (txt.Length == 0)
                        {
                            break;
                        }
                        worker.ReportProgress(proc.Partial, new LogParams(ret_str, Brushes.Blue, proc));

                    }
                    else
                    {
                        ret_str = "Getting timeZone List... FAIL!" + it.ip_addr;
                        it.GWledColor = resp_color = Brushes.Red;
                    }

                    worker.ReportProgress(++proc.Partial, new LogParams(ret_str, resp_color, proc));

                }
            }
            catch (Exception ex)
            {
                if (ex is System.Threading.ThreadAbortException || ex is OperationCanceledException)
                {

                    return;
                }

                worker.ReportProgress(++proc.Partial, new LogParams("get_timeZoneList() error: " + ex.Message, Brushes.Red, proc));
            }


        }

    }
}
