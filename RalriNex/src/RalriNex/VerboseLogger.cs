using System;
using System.IO;

namespace RalriNex
{
    /// <summary>
    /// Appends time-stamped lines to verboselog.txt in the data folder.
    /// </summary>
    public class VerboseLogger
    {
        public void logrollout(string text)
        {
            File.AppendAllText(Path.Combine(AppSettings.datafolder, "verboselog.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text + Environment.NewLine);
        }
    }
}
