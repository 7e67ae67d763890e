/*
 * Reads and writes Modbus registers on the sensor slaves behind one gateway, from a
 * BackgroundWorker thread, and reports each step as a coloured log entry through ReportProgress.
 * Read_ONE_slave reads one block from one slave and hands back the raw registers.
 * Read_SELECTED_slaves and Write_SELECTED_slaves walk the slave selection in proc.List_ssx, or
 * every slave of the gateway when it is null. They decode the registers they read into CBitem
 * fields, or push a buffer to each slave with an optional save-to-NVM command. LED brushes on the
 * gateway and the slaves show progress: gray for untouched, orange for in progress, green for
 * success and red for failure. A failed Modbus call only marks that slave and the loop goes on,
 * while a thrown exception ends the loop for all remaining slaves.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Media;

namespace multi_gw_control
{
    public static class Process_slaves
    {
        /// <summary>
        /// Returns the raw registers, or null when the read fails; the caller decodes them. On
        /// success both the slave and the gateway slave LED turn green. On failure only the slave
        /// LED turns red and a message is logged.
        /// </summary>
        public static ushort[] Read_ONE_slave(BackgroundWorker worker, GWitem it, CBitem ssx, ushort addrUpdate, ushort addrRead, ushort n_regs, string worker_name)
        {
            string reason = null;
            ushort[] t_read_value = null;

            ssx.SLVledColor = Brushes.Orange;

            worker.ReportProgress(0, new LogParams($"Reading from mac_{ssx.id}: {ssx.mac}", Brushes.Blue));

            //// Read slave config
            if (addrRead == MBaddr.SLV_REG_CFG_ANALOGIN)
            {
                // The analog config block holds six registers per channel, the same layout
                // Write_SELECTED_slaves builds from K, offset and nMean, so the passed n_regs is
                // overridden here; for example 4 channels give 24 registers.
                n_regs = (ushort)(ssx.chann_count * 6); // Read all analog channels!
            }
           
            //// Read modbus data
            t_read_value = it.MB_op_bridge.MB_read(addrRead, n_regs, false, null, (byte)ssx.id);

            if (t_read_value != null)
            {
                it.SLVledColor = Brushes.LightGreen;
                ssx.SLVledColor = Brushes.LightGreen;
            }
            else
            {                              
                ssx.SLVledColor = Brushes.Red;
                reason = "Read GW " + it.Id.ToString() + " READ FAIL! Addr: " + addrRead.ToString();
                worker.ReportProgress(0, new LogParams(reason, Brushes.Red));                                
            }
            return t_read_value;
        }

        public static void Read_SELECTED_slaves(ProcItem proc, GWitem it)
        {
            BackgroundWorker worker = proc.Worker;
            ushort addr = proc.MbAddr;
            ushort n_regs = proc.N_regs;

            ushort[] reg_values = null;
            string reason = null;

            try
            {
                // The exception is caught below and logged at progress 100, so an empty list ends
                // the call with a log message rather than a crash.
                if (it.cbLinkedList.Count == 0)
                {
                    throw new InvalidOperationException($"Empty slave list, please get CBTB.");
                }

                it.GWledColor = Brushes.Orange;
                // Resetting every slave to gray first means that after the run only the slaves
                // actually processed show green or red.
                foreach (CBitem ssx1 in it.cbLinkedList)
                    ssx1.SLVledColor = Brushes.LightGray;

                // A null selection means all slaves; an empty, non-null selection processes none.
                var to_process_list = proc.List_ssx ?? it.cbLinkedList;

                foreach (CBitem ssx in to_process_list)
                {
                    ssx.SLVledColor = Brushes.Orange;
                    // proc.Partial is posted and then advanced, so successive slaves report
                    // increasing progress values from a counter shared with the caller.
                    worker.ReportProgress(proc.Partial++, new LogParams("read from: " + ssx.mac + ", addr: " + addr.ToString() + ", n_regs: " + n_regs.ToString(), Brushes.Orange, proc));

                    ////read MB! 
                    reg_values = it.MB_op_bridge.MB_read(addr, n_regs, false, null, (byte)ssx.id);

                    // A null reply marks only this slave as failed; the loop continues with the
                    // next slave.
                    if (reg_values == null)
                    {
                        ssx.SLVledColor = Brushes.Red;
                        reason = "Read GW " + it.Id.ToString() + " READ FAIL!" + "Addr: " + addr.ToString() + ", n_regs: " + n_regs.ToString();
                        worker.ReportProgress(-1, new LogParams(reason, Brushes.Red));
                    }
                    else
                    {
                        ssx.SLVledColor = Brushes.LightGreen;
                        // Each case indexes fixed register positions, so n_regs must cover the
                        // highest index used, for example at least 6 for SLV_VERSION. A shorter
                        // reply throws, lands in the catch and stops the remaining slaves.
                        switch (addr)
                        {
                            /// update sensor config struct
                            case MBaddr.SLV_SYS_CONFIG:
                                // config takes 24 bits, with the low byte of register 1 as bits
                                // 16-23; for example registers 0x1234 and 0x0A05 give config
                                // 0x051234 and zLimit 0x0A (10).
                                ssx.sysConf.config = ((UInt32)(reg_values[1] & 0xFF) << 16) | reg_values[0];
                                ssx.sysConf.zLimit = (byte)(reg_values[1] >> 8);
                                ssx.sysConf.dataLogInterval = ((UInt32)(reg_values[3] << 16)) | reg_values[2];
                                // The device type string comes from registers 12 and 13.
                                ssx.sysConf.deviceTypeStr = Utils.UshortArrayToString(reg_values.Skip(12).Take(2).ToArray());
                                break;

                            /// update sensor live information
                            case MBaddr.SLV_LORA_RUN:
                                // Each register packs two signed bytes, low byte first; for
                                // example 0xC5FB gives pktSNR -5 and pktRSSI -59.
                                ssx.pktSNR = (sbyte)(reg_values[0] & 0xFF);
                                ssx.pktRSSI = (sbyte)(reg_values[0] >> 8);
                                ssx.RSSI = (sbyte)(reg_values[1] & 0xFF);
                                ssx.pktStrength = (sbyte)(reg_values[1] >> 8);
                                break;

                            case MBaddr.SLV_VERSION:
                                ssx.checksum = (int)(((UInt32)(reg_values[1] & 0xFF) << 16) | reg_values[0]);
                                // The version word splits into 6, 4 and 6 bits; for example 0x0841
                                // decodes as 2.1.1.
                                ssx.version = (reg_values[4] >> 10).ToString() + '.' + ((reg_values[4] & 0x3FF) >> 6).ToString() + '.' + (reg_values[4] & 0x3F).ToString();
                                // Two characters, low byte first.
                                ssx.pcbRev = (char)(reg_values[5] & 0xFF) + ((char)(reg_values[5] >> 8)).ToString();
                                ssx.timeStamp = Utils.UshortArrayToString(reg_values.Skip(6).Take(12).ToArray());
                                break;

                            case MBaddr.SLV_REG_CFG_HV:
                                // Each value is a float spread over a register pair: 0-1, 2-3 and
                                // 4-5.
                                ssx.HV_K = Utils.ushortsToFloat(reg_values[0], reg_values[1]);
                                ssx.HV_offset = Utils.ushortsToFloat(reg_values[2], reg_values[3]);
                                ssx.HV_threshold = Utils.ushortsToFloat(reg_values[4], reg_values[5]);
                                break;
                            default:
                                // The registers were read but not stored anywhere, and the OK line
                                // below is still logged.
                                worker.ReportProgress(-1, new LogParams("Read_SELECTED_slaves() MBaddr: " + addr.ToString() + " not implemented!", Brushes.Red, proc));
                                break;
                        }
                        worker.ReportProgress(-1, new LogParams("GW " + it.Id.ToString() + ", ssx: " + ssx.id.ToString() + ". OK", Brushes.Green, proc));
                    }
                }
            }
            catch (Exception ex)
            {
                // Cancellation and thread abort leave silently, without an error log.
                if (ex is System.Threading.ThreadAbortException || ex is OperationCanceledException)
                {
                    return;
                }
                try
                {
                    // The message is labelled with the first gateway of proc.List_gw, not with it.
                    // If building or sending this message throws, the inner catch logs just that
                    // exception's message.
                    proc.Worker.ReportProgress(100, new LogParams("GW " + proc.List_gw[0].Id.ToString() + ", Read_SELECTED_slaves() error: " + ex.Message, Brushes.Red));
                }
                catch (Exception lex)
                {
                    if (lex is System.Threading.ThreadAbortException || lex is OperationCanceledException)
                    {
                        return;
                    }
                    proc.Worker.ReportProgress(100, new LogParams(lex.Message, Brushes.Red));
                }
            }
        }

        /// <summary>
        /// Writes to the selected slaves connected to GW (all of them if none is selected)!
        /// </summary>
        public static void Write_SELECTED_slaves(ProcItem proc, GWitem it)
        {
            BackgroundWorker worker = proc.Worker;
            ushort[] buff = proc.Buff;
            ushort addr = proc.MbAddr;
            // Used only for SLV_REG_CFG_ANALOGIN, where it must hold at least as many items as
            // each slave's chann_count.
            ObservableCollection<AnalogConfItem> acL = proc.analogConfList;

            string reason = null;

            try
            {
                if (it.cbLinkedList.Count == 0)
                {
                    throw new InvalidOperationException($"Empty slave list, please get CBTB.");
                }

                it.GWledColor = Brushes.Orange;
                foreach (CBitem ssx1 in it.cbLinkedList)
                    ssx1.SLVledColor = Brushes.LightGray;

                var to_process_list = proc.List_ssx ?? it.cbLinkedList;

                foreach (CBitem ssx in to_process_list)
                {
                    // contruct write buffer!
                    if (addr == MBaddr.SLV_REG_CFG_ANALOGIN)
                    {
                        // The buffer is rebuilt for each slave because chann_count can differ
                        // between slaves. For other addresses, proc.Buff is sent unchanged to
                        // every slave.
                        buff = new ushort[6 * ssx.chann_count];
                        ushort j = 0;
                        for (int i = 0; i < ssx.chann_count; i++)
                        {
                            // Each call stores one float and advances j, so a channel fills six
                            // registers in the order K, offset, nMean.
                            Utils.floatToUshorts(buff, ref j, acL[i].K);      //K
                            Utils.floatToUshorts(buff, ref j, acL[i].offset); //offset
                            Utils.floatToUshorts(buff, ref j, acL[i].nMean);  //nMean
                        }
                    }

                    ssx.SLVledColor = Brushes.Orange;
                    worker.ReportProgress(proc.Partial++, new LogParams(ssx.mac + ", addr: " + addr.ToString() + ", n_regs: " + buff.Length.ToString(), Brushes.Orange, proc));
                    reason = "buff[" + buff.Length + "]: ";
                    // The whole buffer is logged as one comma-separated line before the write, so
                    // the values sent can be checked against the slave.
                    foreach (var item in buff) reason += item.ToString() + ", "; worker.ReportProgress(-1, new LogParams(reason, Brushes.Orange));

                    ////write MB! 
                    reason = it.MB_op_bridge.MB_write(addr, buff, false, null, (byte)ssx.id);

                    if (reason != null)
                    {
                        ssx.SLVledColor = Brushes.Red;
                        worker.ReportProgress(-1, new LogParams(reason, Brushes.Red));
                    }
                    else
                    {
                        ssx.SLVledColor = Brushes.LightGreen;
                        // The save command is sent only after the data write succeeded.
                        if (proc.SaveNVM)
                        {
                            // Two registers written to SLV_CMD: the save command code followed by
                            // 1.
                            ushort[] singleWrite = new ushort[2] { MBaddr.CMD_SAVE_CONFIG_NVM, 1 };
                            
                            //// addr 0x4f00 == 20224 === RS485_SVD_SACV_commands = 0xf0, CMD_SAVE_ANALOG_TO_NVM = bit0 = 1, CMD_SAVE_TO_NVM = bit1 = 2 
                            reason = it.MB_op_bridge.MB_write(MBaddr.SLV_CMD, singleWrite, false, null, (byte)ssx.id);

                            if (reason != null)
                            {
                                // SAVE NVM MB fail!
                                worker.ReportProgress(-1, new LogParams(reason, Brushes.Red));
                                // The gateway slave LED is overwritten for every slave saved, so
                                // it reflects the last save attempt.
                                it.SLVledColor = Brushes.Red;
                                ssx.SLVledColor = Brushes.Red;
                            }
                            else
                            {
                                it.SLVledColor = Brushes.LightGreen;
                                ssx.SLVledColor = Brushes.LightGreen;
                            }
                            // The OK message is logged only when the save command succeeded.
                            if (reason == null)
                                worker.ReportProgress(-1, new LogParams("GW " + it.Id.ToString() + ", ssx: " + ssx.id.ToString() + ". OK and save to NVM!", Brushes.Green, proc));
                        }
                        else
                        {
                            //// No save NVM!
                            worker.ReportProgress(-1, new LogParams("GW " + it.Id.ToString() + ", ssx: " + ssx.id.ToString() + ". OK,  NOT saved to NVM!", Brushes.Green, proc));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Same handling as in Read_SELECTED_slaves: cancellation returns quietly and any
                // other exception is logged at progress 100, ending the loop.
                if (ex is System.Threading.ThreadAbortException || ex is OperationCanceledException)
                {
                    return;
                }

                try
                {
                    proc.Worker.ReportProgress(100, new LogParams("GW " + proc.List_gw[0].Id.ToString() + ", Write_SELECTED_slaves() error: " + ex.Message, Brushes.Red));
                }
                catch (Exception lex)
                {
                    if (lex is System.Threading.ThreadAbortException || lex is OperationCanceledException)
                    {
                        return;
                    }
                    proc.Worker.ReportProgress(100, new LogParams(lex.Message, Brushes.Red));
                }
            }
        }
    }
}
