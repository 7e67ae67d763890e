/*
 * Moves gateway configuration text between a gateway item and the local disk, running on a
 * ProcItem's BackgroundWorker and reporting progress to it. read_file_CBTB selects INFO.CBT
 * through it.MB_op, reads the file's size, and then pulls it in 200-byte register blocks into
 * DownloadFiles, first moving any earlier copy aside. write_file_CBTB goes the other way: each
 * line of the gateway's local .CBT list fills a JSON template, and the results go into a freshly
 * emptied folder. That folder is copied to the gateway, and then a service restart is sent over
 * SSH. Both methods end with ReportProgress(-1, ...) carrying the last message and colour.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.IO;
using Renci.SshNet;

using System.Runtime.InteropServices;
using System.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace multi_gw_control
{
    public static class Process_file
    {  
        /// <summary>
        /// The steps run in a fixed order: config mode, then sending the path and name, then
        /// OPEN_FILE (which yields the size), then block reads. Later reads depend on the file
        /// selected by the earlier calls.
        /// </summary>
        public static void read_file_CBTB(ProcItem proc,GWitem it)
        {
            BackgroundWorker worker = proc.Worker;
            String return_message = null;
            System.Windows.Media.SolidColorBrush MsgColor = Brushes.Green;
            UInt16[] regs = null;
            UInt32 file_size;
            string fileName = "INFO.CBT";
            String file_name = "";
            string fileName2 = "";
            string local_dir = "CBTB/";
            TextWriter tw;
            bool break_while_flag = false;
            Byte[] buffer = new byte[200];
            char[] cbuff = new char[200];
            char[] delims = { '\n' };
            char[] delims1 = { '\r', '\n' };
            string removestr = new String(delims);
            string instr = new String(delims1);

            it.setConfigMode();
            // A non-null reply is an error text. It is reported directly and the method returns
            // before any local file is touched.
            return_message = it.MB_op.MB_sendPathAndFileName(local_dir, fileName, null, 0);
            if (return_message != null)
            {
                MsgColor = Brushes.Red;
                worker.ReportProgress(-1, new LogParams("sendPath " + local_dir + fileName + " : " + return_message,MsgColor));
                return;
            }
            regs = it.MB_op.MB_read(MBaddr.OPEN_FILE, 2, false, null, 0);
            if (regs == null)
            {
                MsgColor = Brushes.Red;
                return_message = "read_file_CBTB() can't open file on GW " + it.Id.ToString();
                goto end;
            }
            // The size comes from two registers, low word first, so regs {0x1234, 0x0002} give
            // 0x00021234 bytes.
            file_size= (UInt32)(regs[0] | (regs[1]<<16));
            // cbt is the last four characters of fileName, ".CBT", so the local name is
            // CBTB_<Id>_<ip_addr>.CBT.
            int index = fileName.Length - 4;
            string cbt = fileName.Substring(index, 4);
            file_name = "CBTB_" + it.Id.ToString() + "_"+it.ip_addr+cbt;
            fileName2 = file_name;
            int cbts = 1;
            // An earlier download with the same name is moved to CBTBs_old under the first free
            // _(n) suffix, starting at 1, so the new download can take the plain name. This has to
            // happen before the writer below opens that name.
            if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "DownloadFiles\\" + file_name))
            {
                fileName2 = "CBTB_" + it.Id.ToString() + "_" + it.ip_addr + "_(" + cbts.ToString() + ")" + cbt;

                string old_fold = AppDomain.CurrentDomain.BaseDirectory + "DownloadFiles\\CBTBs_old\\";
                try
                {
                    System.IO.Directory.CreateDirectory(old_fold);
                }
                catch (Exception) { }
                
                while( File.Exists(old_fold + fileName2))
                {
                    cbts++;
                    fileName2 = "CBTB_" + it.Id.ToString() + "_" + it.ip_addr + "_(" + cbts.ToString() + ")" + cbt;
                }
                    
                File.Move(AppDomain.CurrentDomain.BaseDirectory + "DownloadFiles\\" + file_name, old_fold+ fileName2);
            }
            
            tw = it.MB_op.CreateLocalFileToWrite(AppDomain.CurrentDomain.BaseDirectory + "DownloadFiles", file_name);

            // The loop makes file_size/200+1 passes. For 450 bytes, passes 0 and 1 read 100
            // registers each and pass 2 reads (50+1)/2 = 25. For 400 bytes, pass 2 finds nothing
            // left, closes the writer and sets the completed message.
            for (int i = 0; i < file_size/200+1; i++)
            {
                if (break_while_flag == true)
                    break;
                regs = null;
                // MB_read has already reconnected and retried once when it returns null, so a
                // failed read ends the download.
                while (regs == null && !break_while_flag)
                {
                    // On the last pass only the leftover bytes are read, as (leftover+1)/2
                    // registers; the pad byte of an odd leftover is not written.
                    if (i == file_size / 200)
                    {
                        if ((file_size-(i*200)) != 0)
                            regs = it.MB_op.MB_read(MBaddr.READ_FILE_BLOCK, (ushort)((file_size-(i*200) + 1) / 2), false, null, 0);
                        else // we read the file End of File before : (file_size-(i*200)==0) 
                        {
                            tw.Close();
                            return_message = "read_file_CBTB() on GW " + it.Id.ToString() + " Completd";
                            break_while_flag = true;
                        }
                    }
                    else
                        regs = it.MB_op.MB_read(MBaddr.READ_FILE_BLOCK, 100, false, null, 0);
                    if (regs == null && !break_while_flag)
                    {
                        MsgColor = Brushes.Red;
                        return_message = "read_file_CBTB() read fail on GW " + it.Id.ToString();
                        break_while_flag = true;
                    }
                }
                if (break_while_flag == true)
                    break;

                // BlockCopy copies the registers' raw memory, so on a little-endian machine each
                // register's low byte comes first. buffer fits the 100-register maximum.
                Buffer.BlockCopy(regs, 0, buffer, 0, regs.Length * 2);
                cbuff = new char[Math.Min(regs.Length * 2, file_size - i * 200)];
                Array.Clear(cbuff, 0, cbuff.Length);
                // Array.Copy widens each byte to one char, so byte values become code points 0-255
                // with no text decoding.
                Array.Copy(buffer, cbuff, cbuff.Length);
                string instr1 = new string(cbuff);
                // Every LF becomes CR LF before writing.
                string outstr = instr1.Replace(removestr, instr);
                tw.Write(outstr);

                // Progress is scaled to 0..10000 over the full chunks; a file under 200 bytes is
                // read in one pass.
                int progress = (file_size < 200) ? 10000 : (int)((float)i / (float)(file_size / 200) * 10000);
                worker.ReportProgress(progress, new LogParams(return_message,MsgColor));
            }
            // This is reached after the loop whether it stopped on completion, on a read failure
            // or by running out of passes. The goto to end skips it.
            tw.Close();

        end:
            worker.ReportProgress(-1, new LogParams(return_message,MsgColor));

        }
        /// <summary>
        /// Rebuilds the gateway's JSON set from GWs_CBTBs\&lt;ip_addr&gt;.CBT and pushes it to the
        /// gateway. A missing list file or template makes StreamReader throw out of the method.
        /// </summary>
        public static void write_file_CBTB(ProcItem proc, GWitem it)
        {
 
            BackgroundWorker worker = proc.Worker;
            string return_message = null;
            System.Windows.Media.SolidColorBrush MsgColor = Brushes.Green;
            string CBTB_file = AppDomain.CurrentDomain.BaseDirectory + "GWs_CBTBs\\"+it.ip_addr+ ".CBT";
            string GW_CBTB_folder;

            using (StreamReader sr = new StreamReader(CBTB_file))
            {

                string line;
                line = sr.ReadLine();

                //1. delete all files in the folder named after the GW ip address

                GW_CBTB_folder = CBTB_file.Substring(0, CBTB_file.Length - 4);

                // The output folder is the list path without its .CBT extension. It is emptied so
                // that only files written by this run get copied.
                Directory.CreateDirectory(GW_CBTB_folder);
                //delete all files in folder
                System.IO.DirectoryInfo di = new DirectoryInfo(GW_CBTB_folder);

                FileInfo[] files = di.GetFiles();

                foreach (System.IO.FileInfo file in files)
                {

                    file.Delete();

                }

                while (line != null)
                {
                    line = line.Trim(' ');
                    String[] split = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // A line needs eight space-separated fields: id, mac, lora_raw, pream_len,
                    // fixed_pkt_len, frq, template name and channel count. The first shorter line,
                    // including a blank one, stops processing and later lines are skipped.
                    if (split.Length < 8)
                        break;
                    //2. open the template named in the line
                    using (StreamReader sr_template = new StreamReader(AppDomain.CurrentDomain.BaseDirectory + "GWs_templates\\" + split[6]+".jsn"))
                    {//read all file
                        string file_anslysis = sr_template.ReadToEnd();
                        dynamic trims_jsons_form = JObject.Parse(file_anslysis);

                        // we need to change the ID-#address
                        trims_jsons_form.config.id = split[0];

                        // The fields are stored as JSON strings, not numbers. mac and lora_raw
                        // also get a 0x prefix, so A1B2 becomes "0xA1B2".
                        trims_jsons_form.config.mac = "0x" + split[1];

                        trims_jsons_form.config.lora_raw = "0x" + split[2];

                        trims_jsons_form.config.pream_len = split[3];

                        trims_jsons_form.config.fixed_pkt_len = split[4];

                        trims_jsons_form.config.frq = split[5];

                        trims_jsons_form.config.chann_count = split[7];

                        trims_jsons_form.config.template = split[6];

                        int i = 0;
                        // The first register named "Sensor" in request[0] takes the channel count.
                        // If there is no such entry, the template keeps its counts.
                        string name_string = trims_jsons_form.request[0].registers[i].name;
                        // The scan stops at the first Sensor, at the end of the list, or at a
                        // register without a name.
                        while (name_string != null)
                        {
                            if (name_string == "Sensor")
                            {
                                trims_jsons_form.request[0].registers[i].count = split[7];
                                break;
                            }

                            i++;
                            name_string = (i < trims_jsons_form.request[0].registers.Count) ? trims_jsons_form.request[0].registers[i].name : null;
                        }

                        string GWID = split[6];

                        // A numeric id is padded to two digits: id 7, template T1 and 4 channels
                        // give ssx_07_template_T1_4channels.jsn. A non-numeric id is used as
                        // written. Two lines with the same id, template and count write the same
                        // file, and the later one wins.
                        File.WriteAllText(string.Format("{0}\\ssx_{1:D2}_template_{2}_{3}channels.jsn", GW_CBTB_folder, int.TryParse(split[0], out int id) ? (object)id : split[0], GWID, split[7]), JsonConvert.SerializeObject(trims_jsons_form, Newtonsoft.Json.Formatting.Indented));

                    }
                    //now read next line
                    line = sr.ReadLine();
                }
            }
            
  
            // The copy runs only after every line is processed and the using block has closed the
            // list file.
            it.Copy_jsons_files_FTP( GW_CBTB_folder);

            // The restart is sent only after the copy call has returned.
            it.Execute_SSH_command("systemctl restart calrirel-gateway.service",true);

            // No step in this method sets a message, so the final report always carries a null
            // message in green.
            worker.ReportProgress(-1, new LogParams( return_message, MsgColor));
        }
        }
    }
