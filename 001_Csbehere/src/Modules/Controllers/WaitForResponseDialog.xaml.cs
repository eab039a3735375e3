/*
 * A window whose progress bar fills over a timeout. StartWait records the start time and sets the
 * bar's maximum in milliseconds, and a 200 ms timer moves the bar to the elapsed time, capped at
 * that maximum. For a 5000 ms wait, after 1200 ms the bar shows 1200. StopWait freezes the bar,
 * and Dispose stops the timer and closes the window.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace Csbehere.Modules.Controllers
{
    /// <summary>
    /// Shows how much of the waiting time has passed; disposing closes it.
    /// </summary>
    public partial class WaitForResponseDialog : Window, IDisposable
    {
        private readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        private DateTime start;

        public WaitForResponseDialog()
        {
            InitializeComponent();
            timer.Tick += (s, e) => progress.Value = Math.Min(progress.Maximum, (DateTime.Now - start).TotalMilliseconds);
        }

        public void StartWait(int timeoutMs)
        {
            start = DateTime.Now;
            progress.Maximum = timeoutMs;
            timer.Start();
        }

        public void StopWait() => timer.Stop();

        public void Dispose()
        {
            timer.Stop();
            Close();
        }
    }
}
