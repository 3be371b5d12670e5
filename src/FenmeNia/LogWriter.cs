/*
 * Appends timestamped lines to a log file kept in the executing assembly's folder.
 */
using System;
using System.IO;
using System.Reflection;

namespace FenmeNia
{
    class LogWriter
    {
        private string FileName = "";
        public LogWriter(string _FileName)
        {
            this.FileName = _FileName;
        }
        public void Log_Write(string writeData)
        {
            // Each call opens, appends and closes the file, creating it if absent; the timestamp
            // uses the current culture's format, then a tab separates it from the text.
            File.AppendAllText(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? string.Empty, FileName), string.Concat(new string[]
            {
                DateTime.Now.ToString(),
                "\t",
                writeData,
                Environment.NewLine
            }));
        }
    }
}
