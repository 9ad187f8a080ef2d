using System;
using System.Windows;

namespace GeniusUpdate
{
    // create severity variable
    public enum SEVERITY { INFO = 0, WARNING = 1, ERROR = 2 };

    // singleton
    public sealed class Logger
    {
        /// <summary>
        /// The static initializer reads Application.Current, so the first Log call must come after
        /// App has been constructed.
        /// </summary>
        private static readonly Logger instance = new Logger();

        // logfile for the current program start
        private Logfile LogFile;

        public static Logger Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// constructor
        /// </summary>
        public Logger()
        {
            // ProgramStartTime, for example "2011-05-03_14-20-07", gives one log file per program
            // start.
            LogFile = new Logfile("GeniusUpdate" + (Application.Current as App).ProgramStartTime + ".log");
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="Severity"></param>
        /// <param name="Format"></param>
        /// <param name="args"></param>
        public void Log(SEVERITY Severity, string Format, params object[] args)
        {
            // Format always goes through String.Format, so a literal '{' or '}' in a message that
            // is passed without arguments throws FormatException.
            LogEntry LogEntry = new LogEntry(Severity, String.Format(Format, args));

            // write entry to file
            if (LogFile != null)
            {
                LogFile.Write(LogEntry.ToString());
            }
        }
    }
}
