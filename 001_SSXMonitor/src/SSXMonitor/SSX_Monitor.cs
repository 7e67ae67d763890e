/*
 * Drives round indicator lamps drawn as WPF ellipses, switching each between an off brush and an
 * on brush and timing how long each stays lit. LedBrushes builds green and red brush pairs, index
 * 0 for off and 1 for on. SigLed records for each lamp when it was lit, its on time and period,
 * and a bReady flag that blocks relighting while a cycle runs. IndicationLeds polls its lamps on a
 * 25 ms DispatcherTimer, turning each off once its on time has passed and setting bReady again
 * once its period has passed.
 */
using System;
using System.Collections.Generic;

using System.Windows.Shapes;
using System.Windows.Media;
using System.Windows;
using System.Windows.Threading;


namespace SSXMonitor
{
    public class LedBrushes
    {
        public RadialGradientBrush[] Brush_LedGreen = new RadialGradientBrush[2];
        public RadialGradientBrush[] Brush_LedRed = new RadialGradientBrush[2];

        public LedBrushes()
        {
            GradientStopCollection myGradientStops = new GradientStopCollection() 
            {
                 new GradientStop(Color.FromArgb(255, 1, 25, 15), .880),
                 new GradientStop(Color.FromArgb(255, 46, 120, 18), 0.0)
            }; 
            Brush_LedGreen[0] = new RadialGradientBrush(myGradientStops);
 
            GradientStopCollection myGradientStops2 = new GradientStopCollection()  
            {
                 new GradientStop(Color.FromArgb(255, 51, 160, 7), 1.0),
                 new GradientStop(Color.FromArgb(255, 172, 247, 98), 0.0)
            };
            Brush_LedGreen[1] = new RadialGradientBrush(myGradientStops2);

            GradientStopCollection myGradientStops3 = new GradientStopCollection() 
            {
                 new GradientStop(Color.FromArgb(255, 27, 2, 2), .880),
                 new GradientStop(Color.FromArgb(255, 153, 37, 37), 0.0)
            };
            Brush_LedRed[0] = new RadialGradientBrush(myGradientStops3);

            GradientStopCollection myGradientStops4 = new GradientStopCollection()  
            {
                 new GradientStop(Color.FromArgb(255, 212, 1, 1), 1.0),
                 new GradientStop(Color.FromArgb(255, 249, 193, 193), 0.0)
            };
            Brush_LedRed[1] = new RadialGradientBrush(myGradientStops4);
        }
    }

    public class SigLed
    {
        public Ellipse Led;
        public RadialGradientBrush[] Brush_Led = new RadialGradientBrush[2];
        public bool bState;
        public bool bitRef;
        public bool bBlink;
        /// <summary>
        /// False while a lit cycle runs; after construction, only the timer tick sets it back to
        /// true, once Period_tm has passed since Start_tm.
        /// </summary>
        public bool bReady;
        public DateTime Start_tm = new DateTime();	// время начала извещения	
        public TimeSpan On_tm;			// какое время извещение включено
        public TimeSpan Period_tm;		// период работы извещения
        

        /// <summary>
        /// Starts off and ready but does not paint the ellipse; a zero Duty or Periode leaves the
        /// lamp out of the timer's handling.
        /// </summary>
        public SigLed(Ellipse iLed, RadialGradientBrush[] brush, TimeSpan Duty, TimeSpan Periode, bool blink)
        {
            Led = iLed;
            Brush_Led = brush;
            On_tm = Duty;
            Period_tm = Periode;
            bBlink = blink;

            bState = false;
            bReady = true;
            Start_tm = DateTime.Now;
        }

        public void ClearLed()
        {
            if (Led == null)
                return;
            bState = false;
            Led.Fill = Brush_Led[0];
        }

        public void SetLed()
        {
            // A blinking lamp relights whenever it is ready, even while still lit; a steady lamp
            // relights only when it is off and ready. Either way bReady goes false, so later calls
            // do nothing until the period ends.
            if (bBlink == true && bReady == true)
            {
                bReady = false;
                Start_tm = DateTime.Now;
                bState = true;
                Led.Fill = Brush_Led[1];
            }
            else
            if (bBlink == false && bState == false && bReady == true)
            {
                bReady = false;
                bState = true;
                Start_tm = DateTime.Now;
                Led.Fill = Brush_Led[1];
            }
        }

        public void WriteLed(bool state, bool blink)
        {
            // While a blink cycle runs, the write is ignored and the lamp keeps its state and
            // mode.
            if (bBlink == true && bReady == false)
                return;
            
            // false selects brush 0 and true selects brush 1.
            Led.Fill = Brush_Led[Convert.ToInt32(state)];
            bState = state;
            bBlink = blink;
            // A steady lamp too is timed from this write.
            Start_tm = DateTime.Now;
            
            // Only a blinking write clears bReady, so steady writes can follow one another at
            // once.
            if (bBlink)
            {
                bReady = false;
            }
        }

        public void WriteLed(bool state, bool blink, TimeSpan Duty, TimeSpan Periode)
        {
            // Unlike the two-argument form, this one applies even during a blink cycle and
            // replaces both timings.
            Led.Fill = Brush_Led[Convert.ToInt32(state)];
            bState = state;
            On_tm = Duty;
            Period_tm = Periode;

            bBlink = blink;
            Start_tm = DateTime.Now;

            if (bBlink)
            {
                bReady = false;
            }
        }
    }

    public class IndicationLeds
    {
        public List<SigLed> LedList = new List<SigLed>();
        private DispatcherTimer LedBrigth_timer = new DispatcherTimer();

        public IndicationLeds(List<SigLed> List)
        {
            // The caller's list is used directly, so lamps the caller adds later are timed as
            // well.
            LedList = List;
            // DispatcherTimer ticks on the dispatcher of the thread that created this object, so
            // ClearLed touches the ellipses on that thread.
            LedBrigth_timer.Interval = new TimeSpan(0, 0, 0, 0, 25);
            LedBrigth_timer.Tick += new EventHandler(LedFlash_Update);
            LedBrigth_timer.Start();
        }

        /*
           Таймер Светодиодов:
         * вычисление скважности
        */
        private void LedFlash_Update(Object sender, EventArgs e)
        {
            DateTime td;
            DateTime t2;

            td = new DateTime();
            t2 = new DateTime();

            foreach (SigLed item in LedList)
            {
                // With zero timing the lamp stays as last written, and the tick never sets its
                // bReady back to true.
                if (item.On_tm == TimeSpan.Zero || item.Period_tm == TimeSpan.Zero)
                {
                    //nothing
                }
                else
                {
                    // Example: with On_tm 200 ms, Period_tm 1 s and Start_tm at 0, ticks from 200
                    // ms turn the lamp off, and the first tick from 1 s also sets bReady, so a
                    // later SetLed can relight it.
                    td = item.Start_tm + item.On_tm;
                    t2 = item.Start_tm + item.Period_tm;

                    //логика на включение
                    //если индикация включена, подошла к границе свечения и еще не обработана, сбрасываем
                    bool f1 = false;
                    bool f2 = false;

                    if (td.CompareTo(DateTime.Now) <= 0)
                        f1 = true;
                    if (t2.CompareTo(DateTime.Now) <= 0)
                        f2 = true;

                    if (f1)
                    {
                        if (f2)
                            item.bReady = true;
                        // ClearLed runs on every tick after the on time has passed, not just once.
                        item.ClearLed();
                    }
                }
            }
        }
    } 
}
