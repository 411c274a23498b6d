using System;
using System.IO;
using System.Data;
using System.Windows.Forms;
using System.Threading;
using System.Net;
using System.Text;
using System.Diagnostics;

namespace NPMUpdater
{
    /// <summary>
    /// Auto-update utility for the ralleNex Network Packet Monitor program
    /// </summary>
    public partial class Form1 : System.Windows.Forms.Form
    {
        private Thread thrDownloadDataFile;
        private Thread thrDownloadMainProgram;
        private Thread thrWaitToRead;

        // Download variables
        private Stream strResponse;
        private Stream strLocal;
        private HttpWebRequest webRequest;
        private HttpWebResponse webResponse;

        // Progress variables
        private static int PercentProgress;

        // Thread control var
        private bool bThreadIsFinished = true;
        // Delegate class for progress update
        private delegate void UpdateProgressCallback(Int64 BytesRead, Int64 TotalBytes);

        private delegate void SetTextCallback(string text);

        /// <summary>
        /// Initialize form
        /// </summary>
        public Form1()
        {
            InitializeComponent();
        }

        // This method sents a string to the textbox via a thread
        private void UpdateTextbox(string sText)
        {
            // InvokeRequired required compares the thread ID of the
            // calling thread to the thread ID of the creating thread.
            // If these threads are different, it returns true.
            if (this.listBox1.InvokeRequired)
            {
                // Invoke is synchronous. It re-enters this method on the UI thread, which takes
                // the else branch.
                SetTextCallback d = new SetTextCallback(UpdateTextbox);
                this.Invoke(d, new object[] { sText });
            }
            else
            {
                // Log writes from worker threads all arrive here on the UI thread, one at a time.
                this.listBox1.Items.Add(sText);

                // Record updating info into history log 
                UpdaterEnvironment.Instance().WriteToLog(sText);
            } // End if
        }//End UpdateTextbox()


        /// <summary>
        /// Get Database Version
        /// </summary>
        /// <returns></returns>
        private string GetDatabaseVersion()
        {
            // "X" is what gets reported when the file is missing or has no version line.
            string sDBVersion = "X";
            string sFileName = Application.StartupPath + @"\EPORTS.DAT";
            StreamReader objReader = null;
            bool bFoundFileVersion = false;
            string[] line = null;

            if (File.Exists(sFileName))
            {
                using (objReader = new StreamReader(sFileName))
                {
                    string sLine = "";
                    // Reading stops at the first line that starts with '$'. A second version line
                    // is ignored.
                    while ((sLine = objReader.ReadLine()) != null && !bFoundFileVersion)
                    {
                        sLine = sLine.Trim();
                        // Are we looking for the file version line?
                        if (sLine.Length > 1 && sLine[0] == '$')
                        {
                            // "$1.2$" splits to "", "1.2", "", so line[1] is the text between the
                            // first two '$'.
                            line = sLine.Split('$');
                            if (line.Length > 1)
                            {
                                bFoundFileVersion = true;
                                sDBVersion = line[1];
                            }
                        }
                    }
                }
            }//End if exist file	
            else
            {
                UpdaterEnvironment.Instance().WriteToLog("Error reading database file");
            }
            return sDBVersion;
        }// End GetDatabaseVersion()


        /// <summary>
        /// Get Program Version
        /// </summary>
        /// <returns></returns>
        private string GetProgramVersion()
        {
            string sVersion = "X";
            string sFileName = Application.StartupPath + @"\ralleNex Net Monitor.exe";

            try
            {
                // Only a missing file is caught and reported as "X". The value returned may be
                // null if the file carries no version resource.
                FileVersionInfo fi = FileVersionInfo.GetVersionInfo(sFileName);

                return fi.FileVersion;
            }
            catch (System.IO.FileNotFoundException) { }
            return sVersion;
        }

        private void CheckForUpdates()
        {
            this.listBox1.Items.Add("Checking for available updates");
            // WaitToRead has an empty body, so this thread ends at once. The pause comes from the
            // loop below.
            thrWaitToRead = new Thread(new ThreadStart(this.WaitToRead));
            this.thrWaitToRead.Start();
            // 20 x 100 ms keeps the status message visible for about 2 seconds while still pumping
            // messages.
            for (int i = 0; i < 20; i++)
            {
                // Sleep 100ms
                Thread.Sleep(100);
                Application.DoEvents();
            }

            // Any value other than "0" counts as an update. GetUpdates acts only on "1", "2" and
            // "3", so other values download nothing.
            string sNumbers = "0"; // 1 is DatabaseData, 2 is program update only, 3 is BOTH
            bool bFoundUpdate = false;
            // The body starts with '&' and the version strings are sent without URL encoding.
            string sPostData = "&DBVer=" + GetDatabaseVersion() + "&ProgVer=" + GetProgramVersion();
            
            try
            {
                WebRequest myWebRequest = WebRequest.Create("http://updates.example/ENPMUpdater/Updater.aspx");
                myWebRequest.Method = "POST";
                // The 3000 ms limit applies to both GetRequestStream and GetResponse.
                myWebRequest.Timeout = 3000;

                // Create POST data and convert it to a byte array.
                byte[] byteArray = Encoding.UTF8.GetBytes(sPostData);

                // Set the ContentType property of the WebRequest.
                myWebRequest.ContentType = "application/x-www-form-urlencoded";

                // Set the ContentLength property of the WebRequest.
                myWebRequest.ContentLength = byteArray.Length;

                // Get the request stream.
                Stream dataStream = myWebRequest.GetRequestStream();

                // Write the data to the request stream.
                dataStream.Write(byteArray, 0, byteArray.Length);

                // Close the Stream object.
                dataStream.Close();


                // Non-success status codes make GetResponse throw a WebException, which lands in
                // the outer catch.
                WebResponse myWebResponse = myWebRequest.GetResponse();
                dataStream = myWebResponse.GetResponseStream();
                StreamReader reader = new StreamReader(dataStream);
                reader.ReadToEnd();
                reader.Close();
                dataStream.Close();
                myWebResponse.Close();

                // StatusCode and Headers are still readable after the response has been closed
                // above.
                HttpStatusCode respStatus = ((HttpWebResponse)myWebResponse).StatusCode;
                if (respStatus == HttpStatusCode.OK)
                {
                    // Read the update flags from the response header
                    try
                    {
                        // A missing header gives null here. The NullReferenceException is caught
                        // and treated as no update.
                        sNumbers = myWebResponse.Headers["Updates"].ToString();
                        // 0 no updates
                        // 1 database only
                        // 2 program
                        // 3 DB and Prog
                        if (sNumbers != "0")
                        {
                            bFoundUpdate = true;
                        }
                    }
                    catch (Exception ex1) { UpdaterEnvironment.Instance().WriteToLog("Could not determine update value. Error=" + ex1.Message); }
                }//End if ok
            }//End try
            catch (Exception ex) { UpdaterEnvironment.Instance().WriteToLog("Error checking versions with server. I sent " + sPostData + ". Error=" + ex.Message); }
            
            // Process any updates?
            if (bFoundUpdate)
            {
                GetUpdates(sNumbers);
            }
            else
            {
                ShowEndMessage();
            }
        }

        /// <summary>
        /// Receives a response of files to download... None, or a combination of ePort by ProgramFile
        /// </summary>
        /// <param name="sNumbers"></param>
        private void GetUpdates(string sNumbers)
        {
            // If updating database file
            if ((sNumbers == "1") || (sNumbers == "3"))
            {
                //Update progress
                this.progressBar1.Value = 0;

                bThreadIsFinished = false;
                this.listBox1.Items.Add("Downloading Database Update...");
                UpdaterEnvironment.Instance().WriteToLog("Downloading Database Update");

                // The database download finishes before the program download starts. Both use the
                // same webRequest, webResponse, strResponse and strLocal fields.
                thrDownloadDataFile = new Thread(new ThreadStart(this.DownloadDB));
                thrDownloadDataFile.Start();
                // The UI thread polls and pumps messages instead of joining, because the worker's
                // Invoke calls block until this thread processes them. A Join here would never
                // return.
                while (thrDownloadDataFile.IsAlive)
                {
                    Thread.Sleep(100);
                    Application.DoEvents();
                }

            }//End if updating file

            // If updating program file
            if ((sNumbers == "2") || (sNumbers == "3"))
            {
                //Update progress
                this.progressBar1.Value = 0;

                bThreadIsFinished = false;
                this.listBox1.Items.Add("Downloading Program Update...");
                UpdaterEnvironment.Instance().WriteToLog("Downloading Program Update");

                thrDownloadMainProgram = new Thread(new ThreadStart(this.DownloadENPM));
                thrDownloadMainProgram.Start();
                while (thrDownloadMainProgram.IsAlive)
                {
                    Thread.Sleep(100);
                    Application.DoEvents();
                }
            }//End if updating file

            ShowEndMessage();
        }

        /// <summary>
        /// Show and end message, wait and then start the main program.
        /// </summary>
        private void ShowEndMessage()
        {
            this.listBox1.Items.Add("Done checking for updates");
            thrWaitToRead = new Thread(new ThreadStart(this.WaitToRead));
            this.thrWaitToRead.Start();
            // 15 x 250 ms shows the final status for about 3.75 seconds before launching.
            for (int i = 0; i < 15; i++)
            {
                // Sleep 250ms
                Thread.Sleep(250);
                Application.DoEvents();
            }
            string sFileName = Application.StartupPath + @"\ralleNex Net Monitor.exe";
            Process.Start(sFileName);
            // This is the form passed to Application.Run, so closing it ends the updater.
            this.Close();
        }

        /// <summary>
        /// Empty thread body started while status messages are shown
        /// </summary>
        private void WaitToRead()
        {

        }//End WaitToRead()


        /// <summary>
        /// Callback method to change the status bar from a thread
        /// </summary>
        /// <param name="BytesRead"></param>
        /// <param name="TotalBytes"></param>
        private void UpdateProgress(Int64 BytesRead, Int64 TotalBytes)
        {
            // Multiplying before dividing in Int64 keeps small ratios from rounding to zero. For
            // example, 1024 of 4096 bytes gives 102400 / 4096 = 25. An unknown length
            // (ContentLength of -1) gives 0.
            PercentProgress = TotalBytes > 0 ? Convert.ToInt32(BytesRead * 100 / TotalBytes) : 0;
            this.progressBar1.Value = PercentProgress;
        }//End UpdateProgress()

        /// <summary>
        /// Download parameters class
        /// </summary>
        public class DownloadParameters
        {
            public string sFromFile = "";
            public string sToFile = "";

            /// <summary>
            /// Initializes the parameter values
            /// </summary>
            /// <param name="sFromFile">File to download</param>
            /// <param name="sToFile">File to download to</param>
            public DownloadParameters(string sFromFile, string sToFile)
            {
                this.sFromFile = sFromFile;
                this.sToFile = sToFile;
            }
        }//End download. class


        /// <summary>
        /// Downloads the database file
        /// </summary>
        private void DownloadDB()
        {
            using (WebClient wc = new WebClient())
            {
                try
                {
                    string sSource = "http://updates.example/ENPMUpdater/ePorts.bin";
                    string sFileName = Application.StartupPath + @"\EPORTS.DAT";
                    webRequest = (System.Net.HttpWebRequest)WebRequest.Create(sSource);
                    webRequest.Credentials = System.Net.CredentialCache.DefaultCredentials;
                    // This first request is only used for the total size. The data itself comes
                    // from a second request through WebClient.
                    webResponse = (HttpWebResponse)webRequest.GetResponse();
                    Int64 fileSize = webResponse.ContentLength;

                    strResponse = wc.OpenRead(sSource);
                    // Each Read that stalls for 3 seconds throws. The catch below logs it and the
                    // installed file stays as it was.
                    strResponse.ReadTimeout = 3000;
                    // Data goes to a ".part" file so a failed or timed-out download leaves the
                    // installed file untouched. FileMode.Create truncates any leftover ".part"
                    // from an earlier run.
                    strLocal = new FileStream(sFileName + ".part", FileMode.Create, FileAccess.Write, FileShare.None);
                    int byteSize;
                    byte[] downBuffer = new byte[2048];

                    while ((byteSize = strResponse.Read(downBuffer, 0, downBuffer.Length)) > 0)
                    {
                        strLocal.Write(downBuffer, 0, byteSize);

                        // strLocal.Length is the running count of bytes written. Invoke waits
                        // until the UI thread has updated the bar.
                        this.Invoke(new UpdateProgressCallback(this.UpdateProgress), new object[] { strLocal.Length, fileSize });
                    }

                    // Replace the installed file only once the whole download has arrived
                    strLocal.Close();
                    // Copy with overwrite, then delete, because File.Move fails when the
                    // destination already exists.
                    File.Copy(sFileName + ".part", sFileName, true);
                    File.Delete(sFileName + ".part");
                }
                catch (System.Exception ex)
                {
                    // This runs on the worker thread, so the message is routed through
                    // UpdateTextbox to reach the list box.
                    UpdateTextbox("Error downloading database update. Error=" + ex.Message + "\r\n");
                }
                finally
                {
                    // These fields may hold streams already closed above. Closing a closed stream
                    // has no effect.
                    if (webResponse != null)
                        webResponse.Close();
                    if (strResponse != null)
                        strResponse.Close();
                    if (strLocal != null)
                        strLocal.Close();
                }
            }
        }//End DownloadDB()


        /// <summary>
        /// Downloads the program file
        /// </summary>
        private void DownloadENPM()
        {
            using (WebClient wc = new WebClient())
            {
                // Try to copy the stream, FROM the requested file TO the local file (download them)
                try
                {
                    string sSource = "http://updates.example/ENPMUpdater/ralleNex%20Net%20Monitor.exe";
                    string sFileName = Application.StartupPath + @"\ralleNex Net Monitor.exe";
                    webRequest = (System.Net.HttpWebRequest)WebRequest.Create(sSource);
                    webRequest.Credentials = System.Net.CredentialCache.DefaultCredentials;
                    webResponse = (HttpWebResponse)webRequest.GetResponse();
                    Int64 fileSize = webResponse.ContentLength;

                    strResponse = wc.OpenRead(sSource);
                    strResponse.ReadTimeout = 3000;
                    strLocal = new FileStream(sFileName + ".part", FileMode.Create, FileAccess.Write, FileShare.None);
                    int byteSize;
                    byte[] downBuffer = new byte[2048];

                    while ((byteSize = strResponse.Read(downBuffer, 0, downBuffer.Length)) > 0)
                    {
                        strLocal.Write(downBuffer, 0, byteSize);

                        this.Invoke(new UpdateProgressCallback(this.UpdateProgress), new object[] { strLocal.Length, fileSize });
                    }

                    // Replace the installed file only once the whole download has arrived
                    strLocal.Close();
                    // This updater starts the main program only afterwards, in ShowEndMessage, so
                    // it does not hold the file here.
                    File.Copy(sFileName + ".part", sFileName, true);
                    File.Delete(sFileName + ".part");
                }
                catch (System.Exception ex)
                {
                    UpdateTextbox("Error downloading Packet Monitor Program update. Error=" + ex.Message + "\r\n");
                }
                finally
                {
                    if (webResponse != null)
                        webResponse.Close();
                    if (strResponse != null)
                        strResponse.Close();
                    if (strLocal != null)
                        strLocal.Close();
                }
            }
        }//End DownloadENPM()

        /// <summary>
        /// This is wired to Shown, not Load, so the window is visible before the blocking update
        /// check runs.
        /// </summary>
        private void OnLoad(object sender, EventArgs e)
        {
            UpdaterEnvironment.Instance().WriteToLog("Starting Program. DBVer=" +
                GetDatabaseVersion() + ", ProgVer=" + GetProgramVersion());
            CheckForUpdates();
        }
    }// End class
}// End namespace
