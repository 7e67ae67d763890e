/*
 * Describes the background jobs of a process list and the log lines they report. Three static
 * classes supply the exact strings for a job's target type, state and button text. ProcItem pairs
 * one job's displayed status with its arguments, worker, threads and target lists. LogParams
 * carries a message and a brush, optionally tied to a ProcItem. In ProcItem, only the six display
 * properties raise PropertyChanged, each by first storing into its public _value twin.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using System.Windows.Media;

namespace multi_gw_control
{
    /// <summary>
    /// Targets of a background job, shown in the Type column of the process list.
    /// </summary>
    public static class Process_type
    {
        public const string TO_GWs = "GWs";
        public const string TO_SELECTED_SLAVES = "Selected slaves";
        public const string TO_ALL_SLAVES = "All slaves";
    }

    public static class Process_state
    {
        /// <summary>
        /// The constructor sets RUNNING, and nothing within ProcItem moves a job to FINISH or
        /// CANCELED.
        /// </summary>
        public const string RUNNING = "Running";
        public const string FINISH = "Finished";
        public const string CANCELED = "Canceled";
    }

    /// <summary>
    /// Text of the process list button; butt_cancel_work_Click acts on it.
    /// </summary>
    public static class Butt_content
    {
        public const string CANCEL = "Cancel";
        public const string DELETE = "Delete";
    }

    /// <summary>
    /// One background job of the process list: what to run (Th_proc, once per GW), its arguments,
    /// its targets and its progress.
    /// </summary>
    public class ProcItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Writing these twins directly skips PropertyChanged, so listeners are not told of the new
        /// status.
        /// </summary>
        public String Name_value { get; set; }
        public String Type_value { get; set; }
        public String State_value { get; set; }
        public int Progress_value { get; set; }
        public String Evolution_value { get; set; }
        public String Button_content_value { get; set; }

        /// <summary>
        /// None of the job inputs notify. Buff, Str_aux and the other reference-typed inputs stay
        /// null unless the creator sets them.
        /// </summary>
        public ushort[] Buff { get; set; }
        public ushort MbAddr { get; set; }
        public ushort N_regs { get; set; }
        public String Str_aux { get; set; }
        public bool SaveNVM { get; set; }
        public bool AsSudo { get; set; }
        /// <summary>
        /// Th_proc receives this job and one GWitem per call. Completed_proc is only stored here,
        /// and nothing in ProcItem attaches it to Worker.
        /// </summary>
        public Action<ProcItem, GWitem> Th_proc { get; set; }
        public RunWorkerCompletedEventHandler Completed_proc { get; set; }
        public BackgroundWorker Worker { get; set; }
        /// <summary>
        /// Threads and Tz_list are the only collections the constructor creates, each empty.
        /// List_gw, List_ssx and analogConfList remain null until assigned.
        /// </summary>
        public List<Thread> Threads { get; set; }
        public bool Waiting_threads { get; set; }
        /// <summary>
        /// Total and Partial raise no event. Only Progress notifies, so updating the counters alone
        /// leaves listeners uninformed.
        /// </summary>
        public int Total { get; set; }
        public int Partial { get; set; }
        public IList<GWitem> List_gw { get; set; }
        public IList<CBitem> List_ssx { get; set; }
        public List<String> Tz_list { get; set; }
        public ObservableCollection<AnalogConfItem> analogConfList { get; set; }

        public String Name
        {
            get { return Name_value; }
            set
            {
                Name_value = value;
                OnPropertyChanged("Name");
            }
        }
        public String Type
        {
            get { return Type_value; }
            set
            {
                Type_value = value;
                OnPropertyChanged("Type");
            }
        }
        public String State
        {
            get { return State_value; }
            set
            {
                State_value = value;
                OnPropertyChanged("State");
            }
        }
        public int Progress
        {
            get { return Progress_value; }
            set
            {
                Progress_value = value;
                OnPropertyChanged("Progress");
            }
        }
        public String Evolution
        {
            get { return Evolution_value; }
            set
            {
                Evolution_value = value;
                OnPropertyChanged("Evolution");
            }
        }
        public String Button_content
        {
            get { return Button_content_value; }
            set
            {
                Button_content_value = value;
                OnPropertyChanged("Button_content");
            }
        }

        /// <summary>
        /// Gives the job a new BackgroundWorker with default settings, where WorkerReportsProgress
        /// and WorkerSupportsCancellation are false. ReportProgress and CancelAsync throw
        /// InvalidOperationException until those are turned on.
        /// </summary>
        public ProcItem(String name) : this(name, new BackgroundWorker())
        {
        }

        public ProcItem(String name, BackgroundWorker worker)
        {
            Name = name;
            Worker = worker;
            State = Process_state.RUNNING;
            Button_content = Butt_content.CANCEL;
            Threads = new List<Thread>();
            Tz_list = new List<String>();
        }

        /// <summary>
        /// Builds the summary by plain concatenation: Name "Read regs", Type "GWs" and Total 3 give
        /// "Read regs (GWs, 3)". A null Type adds nothing, giving "Read regs (, 3)".
        /// </summary>
        public String Print()
        {
            return Name + " (" + Type + ", " + Total + ")";
        }
    }

    /// <summary>
    /// A log line handed from a worker thread to ProgressChanged, with the job whose progress it
    /// reports (or null).
    /// </summary>
    public class LogParams
    {
        public String Mess { get; set; }
        public Brush Col_mess { get; set; }
        public ProcItem Proc { get; set; }

        /// <summary>
        /// The two-argument form leaves Proc null, for a line not tied to any job.
        /// </summary>
        public LogParams(String mess, Brush col_mess) : this(mess, col_mess, null)
        {
        }

        public LogParams(String mess, Brush col_mess, ProcItem proc)
        {
            Mess = mess;
            Col_mess = col_mess;
            Proc = proc;
        }
    }
}
