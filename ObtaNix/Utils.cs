/*
 * Static helpers. One resets the system idle timer by simulating a key press at most once a
 * minute. One formats a program's time range with a Russian day label. One loads the window icon
 * from the application folder.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Windows.Media.Imaging;

namespace ObtaNix
{
    internal class Utils
    {
        private static uint ES_CONTINUOUS = 0x80000000;
        private static uint ES_SYSTEM_REQUIRED = 0x00000001;

        private static uint fPreviousExecutionState;

        /// <summary>
        /// Starts at DateTime.MinValue, so the first call always passes the interval check.
        /// </summary>
        private static DateTime _lastStateSet = new DateTime();
        private static readonly TimeSpan STATE_SET_INTERVAL = TimeSpan.FromMinutes(1);

        [DllImport("kernel32.dll")]
        private static extern uint SetThreadExecutionState(uint esFlags);

        public static void SetExecutionState()
        {
            // Throttles the method to one key press per minute of local time. Calls inside the
            // interval return at once.
            if (DateTime.Now - _lastStateSet < STATE_SET_INTERVAL)
                return;
            _lastStateSet = DateTime.Now;
            try
            {
                // Simulates an F15 press as user input. Any failure is only written to the
                // console, and the timestamp stays updated.
                SendKeys.SendWait("{F15}");
            }
            catch (Exception ex)
            {
                Console.Write(ex.Message);
            }
        }

        public static void UnSetExecutionState()
        {
        }

        /// <summary>
        /// The label says today, yesterday or tomorrow relative to local now, and otherwise gives
        /// the weekday, day and month in the current culture. Durations over 120 minutes use hours
        /// and minutes: 19:00 to 21:30 gives "19:00 - 21:30  |  2 ч. 30 мин.  |  &lt;day&gt;".
        /// Exactly 120 minutes stays "120 мин.".
        /// </summary>
        public static string GetDateString(DateTime ProgStart, DateTime ProgEnd)
        {
            var ts = ProgEnd - ProgStart;
            var day = "";
            if (ProgStart.Date == DateTime.Now.Date) day = "Сегодня";
            else
                if (ProgStart.Date == DateTime.Now.Date.AddDays(-1)) day = "Вчера";
            else
                    if (ProgStart.Date == DateTime.Now.Date.AddDays(1)) day = "Завтра";
            if (day == "")
                day = ProgStart.ToString("dddd dd MMMM");

            var progDuration = "";
            if (ts.TotalMinutes > 120)
                progDuration = ts.Minutes != 0 ? $"{ts.Hours} ч. {ts.Minutes} мин." : $"{ts.Hours} ч.";
            else
                progDuration = $"{(int) ts.TotalMinutes} мин.";
            return $"{ProgStart.ToString("HH:mm")} - {ProgEnd.ToString("HH:mm")}  |  {progDuration}  |  {day}";
        }

        /// <summary>
        /// Returns null when favicon.ico is absent beside the executable, or when creating the
        /// frame throws, because every exception is swallowed.
        /// </summary>
        public static BitmapFrame GetIcon()
        {
            BitmapFrame icon = null;
            try
            {
                string filePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "favicon.ico");
                Uri fileUri = new Uri(filePath, UriKind.RelativeOrAbsolute);
                if (File.Exists(filePath))
                {
                    icon = BitmapFrame.Create(fileUri);
                }
            }
            catch (Exception ex)
            {
            }
            return icon;
        }
    }
}
