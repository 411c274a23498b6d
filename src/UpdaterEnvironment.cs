using System;
using System.IO;
using System.Windows.Forms;

namespace NPMUpdater
{
    /// <summary>
    /// Shared updater environment, keeps the update history log
    /// </summary>
    public class UpdaterEnvironment
    {
        private static UpdaterEnvironment objInstance = new UpdaterEnvironment();

        /// <summary>
        /// Get the one shared instance
        /// </summary>
        /// <returns></returns>
        public static UpdaterEnvironment Instance()
        {
            return objInstance;
        }

        /// <summary>
        /// Append a line with the date and time to the history log
        /// </summary>
        /// <param name="sText">Text to record</param>
        public void WriteToLog(string sText)
        {
            string sFileName = Application.StartupPath + @"\UpdateHistory.log";
            File.AppendAllText(sFileName, DateTime.Now.ToString() + " " + sText.TrimEnd() + Environment.NewLine);
        }//End WriteToLog()
    }// End class
}// End namespace
