using System;
using System.IO;

namespace Glycerin
{
    public static class Logger
    {
        /* Call this to enable logging to console, in addition to logging to file. */
        public static bool printConsole = false;
        
        /* Set this to enable logging to file (default is false) */
        public static bool printFile = false;
        
        /* The logfile this Logger should write to. */
        public static String logfile = "log.txt";
        
        /* And the filestream that is writing to the file. */
        private static StreamWriter fileout = null;
        
        private static void EnsureLogFile ()
        {
            if (fileout == null)
                fileout = new StreamWriter (File.Create (logfile));
        }
    
        public static void Log (String message, params object[] args)
        {
            if (printConsole)
                Console.Write (message, args);
            if (printFile)
            {
                EnsureLogFile ();
                // The message is always used as a format string, even with no args, so literal
                // braces must be doubled.
                fileout.Write (String.Format(message, args));
            }
        }
        
        public static void LogLine (String message, params object[] args)
        {
            if (printConsole)
                Console.WriteLine (message, args);
            if (printFile)
            {
                EnsureLogFile ();
                fileout.WriteLine (String.Format(message, args));
            }
        }
        
        public static void LogLine()
        {
            LogLine ("");
        }

        public static void FlushFile ()
        {
            if (printFile && fileout != null)
                fileout.Flush ();
        }
        
        public static void CloseFile ()
        {
            if (printFile && fileout != null)
            {
                fileout.Close ();
                // Clearing the writer lets the next file write open the log again, which truncates
                // it.
                fileout = null;
            }
        }
    }
}
