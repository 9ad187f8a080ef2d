/*
 * Appends lines to a named file in the user's temporary folder through one StreamWriter, held from
 * construction until Close or finalization. If the file cannot be opened, an error dialog shows
 * the full path and the exception is rethrown. After Close, Write ignores its input.
 */
using System;
using System.IO;
using System.Windows;

namespace GeniusUpdate
{
    public class Logfile
    {
        protected StreamWriter TheFile = null;

        public Logfile(String LogfileName)
        {
            // Plain concatenation works because GetTempPath returns a path ending in a directory
            // separator.
            LogfileName = Path.GetTempPath() + LogfileName;

            try
            {
                TheFile = new StreamWriter(LogfileName, true);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "Unable to open " + LogfileName,
                    MessageBoxButton.OK, MessageBoxImage.Error);
                TheFile = null;
                throw e;
            }

            TheFile.AutoFlush = false;
        }

        ~Logfile()
        {
            this.Close();
        }

        public void Close()
        {
            if (TheFile != null)
            {
                try
                {
                    TheFile.Flush();
                    TheFile.Close();
                }
                catch (Exception e)
                {
                }
                // Clearing the field makes a repeated Close, including the finalizer's call, do
                // nothing.
                TheFile = null;
            }
        }

        public void Write(String Line)
        {
            if (TheFile != null)
            {
                TheFile.WriteLine(Line);
                // Flushed per line, so entries reach disk at once even though AutoFlush is off.
                TheFile.Flush();
            }
        }
    }
}
