/*
 * Scans the LoRa slaves linked to one gateway, or a retry subset of them, and records each slave's
 * link quality. Each slave is first selected by id and MAC. Then comes three passes of writing 0
 * to the update register, calling wait_lora_updating, and reading SNR and RSSI into the slave's
 * loConf. Progress and errors go out through the worker's ReportProgress, with proc.Partial
 * counting finished slaves. ReadOneResult and WorkResult are plain holders that pair a worker name
 * with read data or a gateway list.
 */
using System.Collections.Generic;
using System.Windows.Media;
using System;

namespace multi_gw_control
{
  public static class Process_scan
  {

    public static void Scan_slaves(ProcItem proc, GWitem it)
    {
      var worker = proc.Worker;
      String result = null;
      ushort[] aux;
      byte[] ssx_mac = new byte[8];
      IList<CBitem> list;

      try
      {
        // An empty CB table ends the scan after a red log line, before any LED changes.
        it.setConfigMode();
        if (it.cbLinkedList.Count == 0)
        {
          worker.ReportProgress(0, new LogParams("Please get CB table for GW " + it.Id + ": " + it.ip_addr, Brushes.Red));
          return;
        }
        it.GWledColor = Brushes.Orange;

        // List of ssx to scan can be sent as an argument on a retry request.
        if (proc.List_ssx == null)
          list = it.cbLinkedList;
        else
          list = proc.List_ssx;

        foreach (var cb in list)
        {
          // Partial is reported unchanged before the slave is touched. It is raised once per
          // slave, after either success or failure.
          worker.ReportProgress(proc.Partial, null);
          // Dots are stripped so the MAC text is plain hex before it is converted to bytes.
          var macHex = cb.mac.Replace(".", "");
          ssx_mac = Utils.ConvertToByteArray(macHex, 0);
          result = it.set_ssx_id_mac((byte)cb.id, ssx_mac);
          it.SlvId = cb.id;

          // A null result marks success here; any text is an error message, which is logged
          // instead.
          if (result == null)
          {
            // All three passes run even after a good read. A nonzero lora_updating skips that
            // pass's read through continue, and each successful read overwrites the previous one.
            for (int j = 0; j < 3; j++)
            {
              ushort[] command0 = new ushort[] { 0x0000 };
              result = it.MB_op.MB_write(MBaddr.SLV_UPDATE_REG_LORA, command0, false, null, 0);
              if (result != null)
                worker.ReportProgress(-1, new LogParams(result, Brushes.Red));
              it.wait_lora_updating();
              if (it.gwStatus.lora_updating != 0)
              {
                result = Utils.lora_updating_to_text(it.gwStatus.lora_updating);
                it.SLVledColor = Brushes.Red;
                worker.ReportProgress(proc.Partial, new LogParams("GW " + it.Id + ", ssx: " + cb.id + ". Error LoRa: " + result, Brushes.Red));
                continue;
              }
              aux = it.MB_op.MB_read(MBaddr.SLV_REG_LORA, 2, false, null, 0);
              if (aux != null)
              {
                // Example: aux[0] = 0xB40A gives pktSNR 10 and pktRSSI -76, and aux[1] = 0x00A5
                // gives RSSI -91 through the sbyte cast.
                cb.loConf.pktSNR = (sbyte)(aux[0] & 0xFF);
                cb.loConf.pktRSSI = (sbyte)(aux[0] >> 8);
                cb.loConf.RSSI = (sbyte)(aux[1] & 0xFF);
                it.SLVledColor = Brushes.LightGreen;
              }
              else
              {
                result = "Read GW " + it.Id + " READ FAIL!Addr: " + MBaddr.SLV_REG_LORA;
                worker.ReportProgress(-1, new LogParams(result, Brushes.Red));
                it.SLVledColor = Brushes.Red;
              }
            }
            worker.ReportProgress(++proc.Partial, new LogParams("Scaned: " + it.Id + "." + cb.id, Brushes.Orange, proc));
          }
          else
          {
            it.SLVledColor = Brushes.Red;
            worker.ReportProgress(++proc.Partial, new LogParams("GW " + it.Id + ", ssx: " + cb.id + ". Error LoRa: " + result, Brushes.Red, proc));
          }
        }
        it.GWledColor = Brushes.LightGray;
      }
      catch (Exception e)
      {
        // Cancellation and thread abort end the scan silently. On any exception the gateway LED
        // stays orange, because the LightGray step is skipped.
        if (e is System.Threading.ThreadAbortException || e is OperationCanceledException)
        {
          return;
        }

        worker.ReportProgress(0, new LogParams("GW " + it.Id + ", Scan_ALL_slaves(). Error : " + e.Message + e.StackTrace, Brushes.Red));
      }
    }
  }


  /// <summary>
  /// Holds one read's result: the worker name, register values, read address, and the slave's id
  /// and MAC.
  /// </summary>
  public class ReadOneResult
  {
    string worker_name;
    ushort[] val;
    ushort readAddr;
    int slv_id; string slv_mac;


    public ReadOneResult(string n, ushort[] v, ushort rAddr, int s_id, string s_mac)
    {
      this.worker_name = n;
      this.val = v;
      this.readAddr = rAddr;
      this.slv_id = s_id;
      this.slv_mac = s_mac;
    }

    public string Worker_name { get => worker_name; set => worker_name = value; }
    public ushort[] Val { get => val; set => val = value; }
    public ushort ReadAddr { get => readAddr; set => readAddr = value; }
    public int Slv_id { get => slv_id; set => slv_id = value; }
    public string Slv_mac { get => slv_mac; set => slv_mac = value; }
  }

  /// <summary>
  /// Bundles a worker name and its ProcItem with a gateway list and a string list; tz_list has no
  /// property and is reached only as a public field.
  /// </summary>
  public class WorkResult
  {
    string worker_name;
    ProcItem proc;
    public IList<GWitem> list;
    public List<string> tz_list;

    public WorkResult(string n, ProcItem p, IList<GWitem> l, List<string> tz_l)
    {
      this.worker_name = n;
      this.proc = p;
      this.list = l;
      this.tz_list = tz_l;
    }

    public ProcItem Proc { get => proc; set => proc = value; }
    public string Worker_name { get => worker_name; set => worker_name = value; }
    public IList<GWitem> List { get => list; set => list = value; }
  }
}
