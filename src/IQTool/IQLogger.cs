using System;
using System.ComponentModel;
using System.IO;
using System.Text;

namespace IQTool
{
    /// <summary>
    /// The communication log of a tab: lines with their time, shown through Text. Safe to call
    /// from the polling timer's thread.
    /// </summary>
    public class IQLogger : INotifyPropertyChanged
    {
        private readonly StringBuilder log = new StringBuilder();
        private readonly object syncObj = new object();

        public event PropertyChangedEventHandler PropertyChanged;

        public string Text { get { lock (syncObj) { return log.ToString(); } } }

        public void logString(string text)
        {
            lock (syncObj)
            {
                log.Append(DateTime.Now.ToString("HH:mm:ss.fff")).Append("  ").Append(text).Append(Environment.NewLine);
            }
            OnPropertyChanged("Text");
        }

        public void clear()
        {
            lock (syncObj) { log.Length = 0; }
            OnPropertyChanged("Text");
        }

        /// <summary>
        /// Writes the log to a new file under IQSettings.userPath; throws when it cannot.
        /// </summary>
        public void saveToFile()
        {
            Directory.CreateDirectory(IQSettings.userPath);
            File.WriteAllText(Path.Combine(IQSettings.userPath, "log_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".txt"), Text);
        }

        private void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(name));
        }
    }
}
