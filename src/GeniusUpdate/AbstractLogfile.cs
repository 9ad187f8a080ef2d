/*
 * Appends text lines to a log file through one StreamWriter, which the constructor opens in append
 * mode and Close or the finalizer releases. If the file cannot be opened, an error dialog appears
 * and the exception is rethrown, so no instance exists without an open writer. After Close, Write
 * does nothing.
 */
using System;
using System.IO;
using System.Windows;

namespace GeniusUpdate
{
    public class AbstractLogfile
    {
        protected StreamWriter Logfile = null;

        public AbstractLogfile(String LogfileName)
        {
            try
            {
                Logfile = new StreamWriter(LogfileName, true);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "Unable to open " + LogfileName,
                    MessageBoxButton.OK, MessageBoxImage.Error);
                Logfile = null;
                throw e;
            }

            Logfile.AutoFlush = false;
        }

        ~AbstractLogfile()
        {
            this.Close();
        }

        public void Close()
        {
            if (Logfile != null)
            {
                try
                {
                    Logfile.Flush();
                    Logfile.Close();
                }
                catch (Exception e)
                {
                }
                // Clearing the field makes any later Close, including the finalizer's call, do
                // nothing.
                Logfile = null;
            }
        }

        public void Write(String Line)
        {
            if (Logfile != null)
            {
                Logfile.WriteLine(Line);
                // Each line is flushed at once, so AutoFlush being off never holds entries back.
                Logfile.Flush();
            }
        }
    }
}
