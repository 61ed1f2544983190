using System.Timers;

namespace qualavex.agent.net.service
{
    /// <summary>
    /// Ticks the service's downloads every configured downloadInterval seconds. It runs only while
    /// the site's configuration holds an interval: -1 (manual) or no configuration keeps it stopped.
    /// </summary>
    public class DownloadTimer
    {
        private readonly Timer timer = new Timer();

        public DownloadTimer(ElapsedEventHandler tick)
        {
            timer.AutoReset = true;
            timer.Elapsed += tick;
        }

        public void SetInterval(int seconds)
        {
            timer.Interval = seconds * 1000.0;
        }

        public void ResetTimer()
        {
            Stop();
            Start();
        }

        public void Start()
        {
            int seconds;
            if (int.TryParse(EDI_Service.broker.getConfigValue("downloadInterval"), out seconds) && seconds > 0)
            {
                SetInterval(seconds);
                timer.Start();
            }
        }

        public void Stop()
        {
            timer.Stop();
        }
    }
}
