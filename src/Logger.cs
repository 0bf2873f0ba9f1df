using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;

namespace bianokxnew
{
    public static class Logger
    {
        public static ObservableCollection<string> Logs { get; } = new ObservableCollection<string>();
        public static ObservableCollection<string> IntervalLogs { get; } = new ObservableCollection<string>();
        public static ObservableCollection<string> RecentLogs { get; } = new ObservableCollection<string>();

        private static readonly object _fileLock = new object();
        private static readonly string LogDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
        private static readonly string ResponseLogPath = Path.Combine(LogDir, "response.log");
        private static readonly string IntervalLogPath = Path.Combine(LogDir, "interval.log");

        private static void WriteFile(string path, string line)
        {
            // One lock for both files serialises appends from any thread, so lines from concurrent
            // callers never interleave.
            lock (_fileLock)
            {
                try
                {
                    // Recreated on every write so deleting the logs folder while running does not
                    // stop logging; any IO failure is swallowed and the entry is lost from the
                    // file only.
                    Directory.CreateDirectory(LogDir);
                    File.AppendAllText(path, line + Environment.NewLine);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// The tests run without the WPF assemblies, where asking for the application throws
        /// instead of giving null. WPF is named only in ApplicationRuns and Show, so Log and
        /// LogInterval still run there.
        /// </summary>
        private static bool HasApplication()
        {
            try { return ApplicationRuns(); }
            catch (FileNotFoundException) { return false; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool ApplicationRuns() => Application.Current != null;

        // Collections bound to the UI must be changed on the dispatcher thread; Invoke blocks
        // the caller until the add completes.
        private static void Show(Action add) => Application.Current.Dispatcher.Invoke(add);

        public static void Log(string message)
        {
            string log = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} - {message}";
            Console.WriteLine(log);
            WriteFile(ResponseLogPath, log);
            // Without a WPF application, such as during shutdown or in tests, entries still reach
            // the console and file but skip the on-screen lists.
            if (!HasApplication()) return;
            Show(() =>
            {
                Logs.Add(log);
                // Newest first; trimming the tail keeps at most 40 entries, so the 41st insert
                // drops the oldest.
                RecentLogs.Insert(0, log);
                if (RecentLogs.Count > 40)
                    RecentLogs.RemoveAt(RecentLogs.Count - 1);
            });
        }

        public static void LogInterval(string message)
        {
            string log = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} - {message}";
            WriteFile(IntervalLogPath, log);
            if (!HasApplication()) return;
            Show(() =>
            {
                IntervalLogs.Add(log);
            });
        }

        public static void ClearAll()
        {
            if (Application.Current == null) return;
            Application.Current.Dispatcher.Invoke(() =>
            {
                Logs.Clear();
                IntervalLogs.Clear();
                RecentLogs.Clear();
            });
        }
    }
}
