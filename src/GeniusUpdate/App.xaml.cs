/*
 * Application class that stamps the program start time once at construction and formats the
 * assembly version for display and logging.
 */
using System;
using System.Windows;
using System.Reflection;

namespace GeniusUpdate
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// 
        /// </summary>
        public string ProgramStartTime { get; set; }

        /// <summary>
        /// constructor
        /// </summary>
        public App()
        {
            // Hyphen and underscore separators keep the stamp usable in the log file name that
            // Logger builds from it.
            ProgramStartTime = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public string GetVersion()
        {
            string Version = string.Format("{0}.{1} build {2}", Assembly.GetExecutingAssembly().GetName().Version.Major,
                                                                Assembly.GetExecutingAssembly().GetName().Version.Minor,
                                                                Assembly.GetExecutingAssembly().GetName().Version.Build);
            return Version;
        }
    }
}
