using System;
using System.Collections.Generic;

namespace GeniusUpdate
{
    public class LogEntry
    {
        // properties
        public DateTime Timestamp { get; private set; }
        public SEVERITY Severity { get; private set; }
        public string Message { get; private set; }

        // for displaying severity as string in the logfile
        private Dictionary<SEVERITY, string> SeverityLabels = new Dictionary<SEVERITY, string>() 
		{
            {SEVERITY.INFO,    "[  INFO   ]" },
            {SEVERITY.WARNING, "[ WARNING ]" },
            {SEVERITY.ERROR,   "[  ERROR  ]" }
        };

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="Severity"></param>
        /// <param name="Message"></param>
        public LogEntry(SEVERITY Severity, string Message)
        {
            // The timestamp is captured when the entry is created, not when it is written.
            this.Timestamp = DateTime.Now;
            this.Severity = Severity;
            this.Message = Message;
        }

        /// <summary>
        /// prepend Timestamp and Severity to log entry
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Example output: "03.05.2011 14:20:07 [  INFO   ] Program started."
            return Timestamp.ToString("dd.MM.yyyy HH:mm:ss ") + SeverityLabels[Severity] + " " + Message;
        }
    }
}
