/*
 * Appends one timestamped line to a fixed log file at the root of drive C and swallows any error,
 * so a logging failure never reaches the caller.
 */
using System;
using System.IO;
using System.Text;

namespace activation
{
    internal class CommonTextLog
    {
        private static readonly string programDataPath = @"C:\";

        public void AddTextLog(string errMsg)
        {
            // The name is fixed, so every call writes to the same file.
            string logName = "test4registerunit";
            StringBuilder logPath = new StringBuilder(programDataPath);
            logPath.AppendFormat(@"\{0}.log", logName);

            try
            {
                // Disposed on an I/O error too, so the file is not left open and locked.
                using (FileStream fileStream = new FileStream(logPath.ToString(), FileMode.OpenOrCreate))
                {
                    if (fileStream != null)
                    {
                        // Seeking to the end makes OpenOrCreate act as an append; without it, new
                        // text would overwrite the start of an existing log.
                        fileStream.Position = fileStream.Length;
                        StreamWriter streamWriter = new StreamWriter(fileStream);
                        streamWriter.Write(DateTime.Now.ToString() + ": " + errMsg + Environment.NewLine);
                        streamWriter.Flush();
                        streamWriter.Close();
                        fileStream.Close();
                    }
                }
            }
            catch
            {
            }
        }
    }
}
