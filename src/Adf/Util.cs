using System;
using System.IO;
using System.Windows.Forms;

namespace Adf.Core.Util
{
    public static class LogHelper
    {
        /// <summary>Appends a line to the day's log file in the log folder beside the program.</summary>
        public static void WriteLog(string text)
        {
            WriteLog(text, Application.StartupPath + "/log");
        }

        /// <summary>Appends a line to the day's log file (yyyy-MM-dd.log) in folder.</summary>
        public static void WriteLog(string text, string folder)
        {
            lock (typeof(LogHelper))
            {
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, DateTime.Now.ToString("yyyy-MM-dd") + ".log"), DateTime.Now.ToString("HH:mm:ss ") + text + Environment.NewLine);
            }
        }
    }

    public static class StringHelper
    {
        public static string ReplaceAll(string text, string oldValue, string newValue)
        {
            return text.Replace(oldValue, newValue);
        }
    }

    public static class MathHelper
    {
        /// <summary>The number of pages of size pageSize that hold count records, e.g. 45 of 20 give 3.</summary>
        public static int DivisionForMinInt(int count, int pageSize)
        {
            return (count + pageSize - 1) / pageSize;
        }
    }
}
