/*
 * Lets the user pick files, packs them into one password-protected AES-256 zip with a random name
 * and password in the temp folder, and uploads it on a background thread. The upload goes either
 * to the messenger's own upload server or to SendSpace, where the REST API is tried first and the
 * web upload form second. On success it posts the download link, delete link and password as a
 * chat message to the contact. The archive and the upload both use the shared fsOut stream, which
 * CloseStreams releases. Run must be called after construction; while uploadStarted is set,
 * closing asks first and StopUpload aborts the worker.
 */
namespace DORDETEC
{
    using DORDETEC.Config;
    using DORDETEC.Main;
    using DORDETEC.Main.Helpers;
    using DORDETEC.Main.Helpers.SendSpace;
    using DORDETEC.Windows;
    using System;
    using System.Collections.Specialized;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Net;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Resources;
    using System.Windows.Threading;
    using Microsoft.Win32;
    using BRAVOVEL;
    using BRAVOVEL.Windows;
    using ICSharpCode.SharpZipLib.Zip;
    using ICSharpCode.SharpZipLib.Core;

    public partial class SendFile : Window
    {
        /// <summary>
        /// Non-null only while the stop-upload question is on screen. OpenConfirmWindow uses it to
        /// refuse a second dialog, and Cleanup closes it if the upload ends while the user is still
        /// deciding.
        /// </summary>
        private BRAVOVEL.Windows.ConfirmWindow confirmWin = null;

        /// <summary>
        /// Holds the archive while CreateArchive writes it and again while UploadFileEx reads it.
        /// StopUpload and Cleanup can release whichever is open through CloseStreams.
        /// </summary>
        FileStream fsOut;
        /// <summary>
        /// Wraps fsOut only while CreateArchive runs; CloseStreams closes it and sets it back to
        /// null.
        /// </summary>
        ZipOutputStream zipStream;

        /// <summary>
        /// Cryptographic source for GetRandomString, which makes the archive name and password.
        /// </summary>
        private RandomNumberGenerator rng = RandomNumberGenerator.Create();
        private RosterContact contact;
        /// <summary>
        /// True while the worker is sending. TryClose asks for confirmation only when it is true;
        /// success clears it on the worker, and the error paths clear it through the dispatcher.
        /// </summary>
        private bool uploadStarted;
        /// <summary>
        /// Paths picked in Run. The size checks and CreateArchive both read them.
        /// </summary>
        private string[] archiveFiles;
        private Thread worker;
        /// <summary>
        /// PrepareFiles sets the name, path and password together before each archive is built, and
        /// the chat message reports the same three values.
        /// </summary>
        private string tempFileName = "";
        private string tempFile = "";
        private string tempPassword = "";
        /// <summary>
        /// Chosen at construction; Run uses it to pick the worker entry point.
        /// </summary>
        private Service service;

        /// <summary>
        /// Each value maps to one worker routine in Run: StartSJUpload or StartSSUpload.
        /// </summary>
        public enum Service
        {
            SAFETY_JABBER,
            SEND_SPACE
        }

        /// <summary>
        /// contact is the chat partner that TSOpenChatmessage writes to. Nothing is shown or
        /// uploaded until Run is called.
        /// </summary>
        public SendFile(Service service = Service.SAFETY_JABBER, RosterContact contact = null)
        {
            this.contact = contact;
            this.InitializeComponent();
            this.service = service;
            // A left click anywhere on the window drags it. Exceptions from DragMove are
            // swallowed, so a click that cannot start a drag does nothing.
            this.MouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs e) {
                try
                {
                    this.DragMove();
                }
                catch (Exception)
                {
                }
            };
        }

        /// <summary>
        /// Shows the modal stop-upload question and returns the user's answer. If a dialog is
        /// already open, it returns false at once instead of stacking a second one.
        /// </summary>
        private bool? OpenConfirmWindow()
        {
            if (this.confirmWin == null)
            {
                this.confirmWin = new BRAVOVEL.Windows.ConfirmWindow();
                this.confirmWin.Title = DORDETEC.Resources.CommonConfirm;
                this.confirmWin.MessageText = DORDETEC.Resources.CommonConfirmStopUpload;
                this.confirmWin.OKButtonText = DORDETEC.Resources.CommonYes;
                this.confirmWin.CancelButtonText = DORDETEC.Resources.CommonNo;

                bool value = this.confirmWin.ShowDialog().Value;
                this.confirmWin = null;
                return value;
            }
            return false;
        }

        /// <summary>
        /// Returns true when the window may close. With no upload running it closes directly;
        /// otherwise it closes only after a "yes", once StopUpload has aborted the worker and
        /// removed the temp archive.
        /// </summary>
        private bool TryClose()
        {
            if (this.uploadStarted)
            {
                bool? confirmed = this.OpenConfirmWindow();
                if (confirmed == true)
                {
                    this.StopUpload();
                    return true;
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// BeginInvoke queues the action and returns. Invoke blocks the worker until the UI thread
        /// has run it, so the TS helpers update the controls in order and values assigned inside
        /// the action are ready afterwards.
        /// </summary>
        private void Dispatch(Action act, bool asynchronous = true)
        {
            if (asynchronous)
            {
                base.Dispatcher.BeginInvoke(DispatcherPriority.Normal, act);
            }
            else
            {
                base.Dispatcher.Invoke(DispatcherPriority.Normal, act);
            }
        }

        /// <summary>
        /// Each character uses four fresh random bytes as an unsigned integer modulo the
        /// 62-character alphabet. For example, a value of 70 gives 70 % 62 = 8, which is the
        /// character '8'. A size of 0 returns an empty string.
        /// </summary>
        private string GetRandomString(int size)
        {
            string alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";

            char[] chars = new char[size];
            byte[] bytes = new byte[4];
            for (int i = 0; i < size; i++)
            {
                rng.GetBytes(bytes);
                chars[i] = alphabet[(int)(BitConverter.ToUInt32(bytes, 0) % (uint)alphabet.Length)];
            }
            return new string(chars);
        }

        /// <summary>
        /// The TS helpers may be called from the worker thread. They pass the change to the UI
        /// thread synchronously.
        /// </summary>
        private void TSUpdateProgressBar(double value)
        {
            this.Dispatch(() => this.ProcessProgress.Value = value, false);
        }

        private void TSChangeFileNameLabel(string text)
        {
            this.Dispatch(() => this.FileName.Text = text, false);

        }

        private void TSChangeProgressBarLabel(string text)
        {
            this.Dispatch(() => this.ProgressLabel.Content = text, false);

        }

        /// <summary>
        /// Precondition: PrepareFiles has set tempFile and tempPassword. Every picked file becomes
        /// one AES-256 entry at compression level 5, and the bar advances evenly per file; with 4
        /// files, step is 25 and the bar reads 25, 50, 75, 100.
        /// </summary>
        private void CreateArchive()
        {
            TSUpdateProgressBar(0);

            fsOut = File.Create(tempFile);
            zipStream = new ZipOutputStream(fsOut);

            zipStream.SetLevel(5);
            zipStream.Password = tempPassword;

            double progress = 0d, step = 100d / archiveFiles.Length;

            foreach (string file in archiveFiles)
            {
                TSChangeFileNameLabel(file);

                FileInfo fi = new FileInfo(file);
                // Only the bare file name is kept, so the folder structure of the picked files
                // does not appear in the archive.
                string entryName = Path.GetFileName(ZipEntry.CleanName(file));
                ZipEntry newEntry = new ZipEntry(entryName);
                // Together with the stream Password, this makes SharpZipLib encrypt the entry with
                // 256-bit AES.
                newEntry.AESKeySize = 256;

                newEntry.DateTime = fi.LastWriteTime;
                // The entry size is taken in advance from the file length on disk.
                newEntry.Size = fi.Length;

                // Marks the entry name as UTF-8, so names outside ASCII keep their characters.
                newEntry.IsUnicodeText = true;

                zipStream.PutNextEntry(newEntry);

                // Zip the file in buffered chunks
                // the "using" will close the stream even if an exception occurs
                using (FileStream streamReader = File.OpenRead(file))
                {
                    try
                    {
                        StreamUtils.Copy(streamReader, zipStream, new byte[4096]);
                    }
                    catch (Exception ex)
                    {
                        // A stop aborts the worker; the abort passes on, as in the upload step.
                        if (!(ex is ThreadAbortException))
                            App.HandleError(ex);
                    }
                }
                // Each entry is completed before the progress step is counted for it.
                zipStream.CloseEntry();
                progress += step;
                TSUpdateProgressBar(progress);
            }
            zipStream.IsStreamOwner = true; // Makes the Close also Close the underlying stream
            // Closing the zip stream also closes fsOut. Both fields end up null, so UploadFileEx
            // can reuse fsOut for reading.
            CloseStreams();

            TSChangeFileNameLabel(tempFile);
        }

        /// <summary>
        /// Returns the text after the first occurrence of after, up to the next newline or to the
        /// end. For "URL:abc\nDEL:x" and "URL:" it gives "abc". When a newline comes right after
        /// the marker, length is 0 and the whole remainder is returned. Empty input or a missing
        /// marker gives null.
        /// </summary>
        private string ParseAfter(string text, string after)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(after))
                return null;

            int index = text.IndexOf(after);
            if (index > -1)
            {
                index += after.Length;
                string textBehind = text.Substring(index);
                int length = textBehind.IndexOf("\n");
                if (length > 0)
                {
                    return textBehind.Substring(0, length);
                }
                return textBehind;
            }
            return null;
        }

        /// <summary>
        /// Runs asynchronously, so the worker does not wait. It finds or opens the chat window and
        /// tab for contact, then sends the text there.
        /// </summary>
        private void TSOpenChatmessage(string text)
        {
            this.Dispatch(() =>
            {
                ChatWindow window = App.Instance().GetChatWindow(contact);
                SJChatTab tab = window.FindOrCreateChatTab(contact);
                tab.SendMessage(text);
            });
        }

        /// <summary>
        /// The limit applies to the total size of the picked files before compression; going over
        /// it throws InvalidDataException, which StartSJUpload shows as a notice. The server
        /// answers in lines prefixed "URL:", "DEL:" or "FATAL:".
        /// </summary>
        private void SendFileToSJServer()
        {
            TSUpdateProgressBar(0);

            if (FileSystemTools.GetOverallSize(this.archiveFiles) > SJGlobals.UploadMaxFileSize)
            {
                throw new InvalidDataException(string.Format(DORDETEC.Resources.CommonUploadMaxFileSizeWarning, FileSystemTools.GetFileSizeInMB(SJGlobals.UploadMaxFileSize)));
            }
            NameValueCollection qs = new NameValueCollection();
            qs["api"] = "true";

            PrepareFiles();
            FileInfo zipFileInfo = new FileInfo(this.tempFile);
            // 0x400 is 1024, so the label shows whole kilobytes; for example, 5000 bytes shows as
            // 4.
            this.TSChangeProgressBarLabel(string.Format(DORDETEC.Resources.CommonUploadingProgressState, zipFileInfo.Length / 0x400L));

            string data = this.UploadFileEx(this.tempFile, "http://upload.messenger.example/upload.php?", "file", qs, null);

            // Success means a non-empty body with no "FATAL:" marker.
            if ((data.IndexOf("FATAL:") == -1) && (data.Length > 0))
            {
                string fileURL = ParseAfter(data, "URL:");
                string fileDel = ParseAfter(data, "DEL:");

                string textToSend = "";
                // The synchronous dispatch ensures textToSend is assigned before the next line
                // reads it.
                Dispatch(() => textToSend = string.Format(DORDETEC.Resources.CommonSJUploadMessage, tempFileName, fileURL, fileDel, tempPassword), false);

                TSOpenChatmessage(textToSend);
            }
            else
            {
                // The error text is what follows "FATAL:" up to the newline. For an empty body it
                // is null, and the message ends after the space.
                string errorText = ParseAfter(data, "FATAL:");
                throw new Exception(DORDETEC.Resources.ErrorUploadError + " " + errorText);
            }
        }

        /// <summary>
        /// Returns the text between the first sstart and the next sstop after it.
        /// ParseBetween("a=1&amp;b", "a=", "&amp;") gives "1". A missing start, a missing stop, or
        /// a stop right at the start gives null.
        /// </summary>
        private string ParseBetween(string data, string sstart, string sstop)
        {
            int index = data.IndexOf(sstart);
            if (index > -1)
            {
                data = data.Substring(index + sstart.Length);
                int length = data.IndexOf(sstop);
                if (length > 0)
                {
                    return data.Substring(0, length);
                }
                return null;
            }
            return null;
        }

        /// <summary>
        /// Collapses each run of spaces to one space and turns each tab into a space; "a   b\tc"
        /// becomes "a b c". This lets the HTML markers below match with single spaces. A tab that
        /// comes right after a run of spaces is copied unchanged.
        /// </summary>
        private string StripSpaces(string str)
        {
            string result = "";

            for (int i = 0; i < str.Length; i++)
            {
                switch (str[i])
                {
                    case ' ':
                        // Skips the whole run. The character after it is appended here because the
                        // outer i++ would otherwise step past it.
                        for (; i < str.Length && str[i] == ' '; i++)
                        {
                            ;
                        }
                        result += ' ';
                        if (i < str.Length)
                            result += str[i];
                        break;

                    case '\t':
                        result += ' ';
                        break;

                    default:
                        result += str[i];
                        break;
                }
            }
            return result;
        }

        /// <summary>
        /// Tries the SendSpace API first and falls back to the web form on most failures.
        /// </summary>
        private void SendFileToSSServer()
        {
            this.TSUpdateProgressBar(0);
            try
            {
                SendFileToSSServerViaApi();
            }
            catch (Exception ex)
            {
                // A size-limit InvalidDataException and a stop pass on to the caller. Any other
                // failure of the API path falls through to the web-form upload, which runs its own
                // checks.
                if (ex is InvalidDataException || ex is ThreadAbortException)
                    throw;
                SendFileToSSServerViaWebForm();
            }
        }

        /// <summary>
        /// The anonymous.uploadGetInfo call returns the upload URL, the size limit and an
        /// extra_info value. The archive is then posted to that URL with extra_info in the query,
        /// and the reply gives the download and delete links. Service errors are logged and thrown
        /// with the service's own text.
        /// </summary>
        private void SendFileToSSServerViaApi()
        {
            RequestManager rm = new RequestManager();
            HttpWebResponse getUploadInfoResponse = rm.SendPOSTRequest(
                string.Format("{0}?method={1}&speed_limit=0&api_version={2}&api_key={3}",
                    "http://api.sendspace.com/rest/",
                    "anonymous.uploadGetInfo",
                    "1.0",
                    "YOUR_SENDSPACE_API_KEY"
                    ), false);
            string getUploadInfoContent = rm.GetResponseContent(getUploadInfoResponse);

            UploadResult result = ApiHelper.GetUploadRequestResult(getUploadInfoContent);
            if (!result.isError)
            {
                // This compares the uncompressed total of the picked files with the service limit.
                if (FileSystemTools.GetOverallSize(this.archiveFiles) > result.upload.maxFileSize)
                {
                    throw new InvalidDataException(string.Format(DORDETEC.Resources.SendSpaceMaxFileSizeWarning, FileSystemTools.GetFileSizeInMB(result.upload.maxFileSize)));
                }
                PrepareFiles();
                FileInfo zipFileInfo = new FileInfo(tempFile);
                TSChangeProgressBarLabel(string.Format(DORDETEC.Resources.CommonUploadingProgressState, zipFileInfo.Length / 1024));

                // With no upload URL nothing is sent and the upload fails.
                if (result.upload.url != null)
                {
                    NameValueCollection qs = new NameValueCollection();
                    qs["extra_info"] = result.upload.extraInfo;
                    // Reusing the cookie container carries any cookies from the info request into
                    // the upload.
                    string responseContent = UploadFileEx(tempFile, result.upload.url, "userfile", qs, rm.CookieContainer);

                    UploadDoneInfo udi = ApiHelper.GetUploadResult(responseContent);
                    if (!udi.isError)
                    {
                        LogWindow.Log("Uploaded File URL (via API): " + udi.downloadUrl);

                        string textToSend = "";
                        Dispatch(() => textToSend = string.Format(DORDETEC.Resources.CommonSJUploadMessage, tempFileName, udi.downloadUrl, udi.deleteUrl, tempPassword), false);

                        TSOpenChatmessage(textToSend);
                    }
                    else
                    {
                        LogWindow.Log(udi.error.text);
                        throw new Exception(udi.error.text);
                    }
                }
                else
                {
                    throw new Exception(DORDETEC.Resources.ErrorUploadError);
                }
            }
            else
            {
                LogWindow.Log(result.error.text);
                throw new Exception(result.error.text);
            }
        }

        /// <summary>
        /// Loads the upload page and collapses its spaces so the markers match. It reads the form
        /// action and hidden fields, rebuilds the upload URL, posts the archive with those fields,
        /// and then scrapes the resulting page for the file and delete links.
        /// </summary>
        private void SendFileToSSServerViaWebForm()
        {
            RequestManager rm = new RequestManager();
            HttpWebResponse response = rm.SendPOSTRequest("http://www.sendspace.com", false);
            string content = StripSpaces(rm.GetResponseContent(response));

            string baseUrl = "http://" + ParseBetween(content, "<form method=\"post\" action=\"http://", "\" enctype=\"multipart/form-data\"");

            // The text between the two markers, for example a server number, is put back into the
            // rebuilt URL at 400.
            string subDomain = ParseBetween(baseUrl, "http://fs", "u.sendspace.com");

            // A missing SPEED_LIMIT defaults to "0". DESTINATION_DIR is taken to the end of the
            // action URL because it has no trailing "&".
            string speedLimit = ParseBetween(baseUrl, "SPEED_LIMIT=", "&") ?? "0";
            string maxFileSize = ParseBetween(baseUrl, "MAX_FILE_SIZE=", "&");
            string uploadIdentifier = ParseBetween(baseUrl, "UPLOAD_IDENTIFIER=", "&");
            string destinationDir = ParseAfter(baseUrl, "DESTINATION_DIR=");

            string jsEnabled = ParseBetween(content, "id=\"js_enabled\" value=\"", "\" />") ?? "0";
            string signature = ParseBetween(content, "name=\"signature\" value=\"", "\" />");

            baseUrl = string.Format("http://fs{0}u.sendspace.com/upload", subDomain);

            // If any of the three values is missing from the action URL, all four are read from
            // the hidden inputs instead, and the other upload endpoint is used.
            if ((maxFileSize == null) || (uploadIdentifier == null) || (destinationDir == null))
            {
                speedLimit = ParseBetween(content, "name=\"SPEED_LIMIT\" value=\"", "\" />") ?? "0";
                maxFileSize = ParseBetween(content, "name=\"MAX_FILE_SIZE\" value=\"", "\" />");
                uploadIdentifier = ParseBetween(content, "name=\"UPLOAD_IDENTIFIER\" value=\"", "\" />");
                destinationDir = ParseBetween(content, "name=\"DESTINATION_DIR\" value=\"", "\" />");

                baseUrl = string.Format("http://fs{0}u.sendspace.com/processupload.html", subDomain);
            }

            // A missing or non-numeric MAX_FILE_SIZE falls back to the configured limit
            // SJGlobals.SSUploadMaxFileSize.
            long max;
            if (!long.TryParse(maxFileSize, out max))
                max = SJGlobals.SSUploadMaxFileSize;

            if (FileSystemTools.GetOverallSize(this.archiveFiles) > max)
            {
                throw new InvalidDataException(string.Format(DORDETEC.Resources.SendSpaceMaxFileSizeWarning, FileSystemTools.GetFileSizeInMB(max)));
            }
            PrepareFiles();
            FileInfo zipFileInfo = new FileInfo(this.tempFile);
            this.TSChangeProgressBarLabel(string.Format(DORDETEC.Resources.CommonUploadingProgressState, zipFileInfo.Length / 0x400L));

            // Only the scraped fields that were found are sent; the remaining fields are fixed
            // values.
            NameValueCollection postValues = new NameValueCollection();
            if (speedLimit != null)
                postValues["SPEED_LIMIT"] = speedLimit;
            if (maxFileSize != null)
                postValues["MAX_FILE_SIZE"] = maxFileSize;
            if (uploadIdentifier != null)
                postValues["UPLOAD_IDENTIFIER"] = uploadIdentifier;
            if (destinationDir != null)
                postValues["DESTINATION_DIR"] = destinationDir;
            if (jsEnabled != null)
                postValues["js_enabled"] = jsEnabled;
            if (signature != null)
                postValues["signature"] = signature;
            postValues["upload_files"] = "";
            postValues["terms"] = "1";
            postValues["file[]"] = "";
            postValues["description[]"] = "";
            postValues["recpemail_fcbkinput"] = "recipient@email.com";
            postValues["ownemail"] = "";
            postValues["recpemail"] = "";

            string result = StripSpaces(this.UploadFileEx(this.tempFile, baseUrl, "upload_file[]", postValues, rm.CookieContainer));

            // The match captures only the part after the link prefix, and 452 adds the prefix
            // back. Both links must be present for success.
            string fileURL = ParseBetween(result, String.Format("href=\"{0}", "http://www.sendspace.com/file/"), "\" ");
            string fileDel = ParseBetween(result, String.Format("href=\"{0}", "http://www.sendspace.com/delete/"), "\" ");

            if ((fileURL != null) && (fileDel != null))
            {
                fileURL = "http://www.sendspace.com/file/" + fileURL;
                fileDel = "http://www.sendspace.com/delete/" + fileDel;
                LogWindow.Log("Uploaded File URL: " + fileURL);

                string textToSend = "";
                Dispatch(() => textToSend = string.Format(DORDETEC.Resources.CommonSJUploadMessage, tempFileName, fileURL, fileDel, tempPassword), false);

                TSOpenChatmessage(textToSend);
            }
            else
            {
                // The error text is the msg_error div content after its tag's closing ">" (up to a
                // newline) plus the "Important" paragraph. If either is missing, only the generic
                // upload error is thrown.
                string errContent = ParseAfter(ParseBetween(result, "<div class=\"msg_error\"", "</div>"), ">");
                string errText = ParseBetween(result, "<p><b>Important:</b>", "</p>");

                if ((string.IsNullOrEmpty(errContent) || string.IsNullOrEmpty(errText)))
                    throw new Exception(DORDETEC.Resources.ErrorUploadError);
                else
                    throw new Exception(errContent.Trim() + Environment.NewLine + errText.Trim());
            }
        }

        /// <summary>
        /// Worker entry point for SendSpace. It sets the UI culture to the user's language so
        /// resource strings read on this thread are localized. An InvalidDataException is shown as
        /// a notice; other failures are reported and logged. A ThreadAbortException from StopUpload
        /// is rethrown automatically at the end of its catch, so Cleanup is skipped and StopUpload
        /// does the cleanup instead.
        /// </summary>
        private void StartSSUpload()
        {
            Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo(App.configuration.UserProfile.appLanguage);

            bool uploaded = false;
            try
            {
                this.uploadStarted = true;
                SendFileToSSServer();
                this.uploadStarted = false;
                uploaded = true;
            }
            catch (InvalidDataException ide)
            {
                this.Dispatch(() =>
                {
                    uploadStarted = false;
                    MBox.Show(DORDETEC.Resources.CommonInfo, ide.Message);
                });
            }
            catch (Exception ex)
            {
                if (!(ex is ThreadAbortException))
                {
                    this.Dispatch(() =>
                    {
                        uploadStarted = false;
                        App.HandleError(DORDETEC.Resources.ErrorUploadingFile + " - " + ex.Message, ex);
                        LogWindow.Log(ex.Message);
                        LogWindow.Log(ex.StackTrace);
                    });
                }
            }
            this.Cleanup(uploaded);
        }

        /// <summary>
        /// Same flow as StartSSUpload for the messenger's own server, except that failures are not
        /// written to the log window.
        /// </summary>
        private void StartSJUpload()
        {
            Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo(App.configuration.UserProfile.appLanguage);

            bool uploaded = false;
            try
            {
                this.uploadStarted = true;
                SendFileToSJServer();
                this.uploadStarted = false;
                uploaded = true;
            }
            catch (InvalidDataException ide)
            {
                this.Dispatch(() =>
                {
                    uploadStarted = false;
                    MBox.Show(DORDETEC.Resources.CommonInfo, ide.Message);
                });
            }
            catch (Exception ex)
            {
                if (!(ex is ThreadAbortException))
                {
                    this.Dispatch(() =>
                    {
                        uploadStarted = false;
                        App.HandleError(DORDETEC.Resources.ErrorUploadingFile + " - " + ex.Message, ex);
                    });
                }
            }
            this.Cleanup(uploaded);
        }

        /// <summary>
        /// Closes the zip stream, then fsOut, ignoring errors such as fsOut already being closed by
        /// the zip stream. Nulling both makes repeated calls do nothing.
        /// </summary>
        private void CloseStreams()
        {
            if (zipStream != null)
            {
                try
                {
                    zipStream.Close();
                }
                catch (Exception)
                {
                }
                zipStream = null;
            }

            if (fsOut != null)
            {
                try
                {
                    fsOut.Close();
                }
                catch (Exception)
                {
                }
                fsOut = null;
            }
        }

        /// <summary>
        /// Runs on the UI thread after the user confirms. It aborts the worker and polls every 10
        /// ms until the thread has ended, so the worker is no longer using fsOut when the streams
        /// are closed and the temp archive is deleted. It does nothing if Run never started a
        /// worker.
        /// </summary>
        private void StopUpload()
        {
            if (this.worker != null)
            {
                if (this.worker.IsAlive)
                {
                    this.worker.Abort();
                }
                while (this.worker.IsAlive)
                {
                    Thread.Sleep(10);
                }
                CloseStreams();

                if (File.Exists(this.tempFile))
                {
                    File.Delete(this.tempFile);
                }
            }
        }

        private void MinimizeWindowButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            base.WindowState = WindowState.Minimized;
        }

        private void CloseWindowButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The window closes only if no upload is running or the user agreed to stop it.
            if (this.TryClose())
            {
                base.Close();
            }
        }

        /// <summary>
        /// Public entry point. If the file dialog is cancelled or nothing is picked, the window is
        /// never shown. Otherwise it shows the window, starts the worker for the chosen service,
        /// and returns only once that thread is alive.
        /// </summary>
        public void Run()
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Multiselect = true;

            if ((dialog.ShowDialog() == true) && (dialog.FileNames.Length > 0))
            {
                this.archiveFiles = dialog.FileNames;
                base.Show();
                base.Activate();
                switch (this.service)
                {
                    case Service.SAFETY_JABBER:
                        this.worker = new Thread(StartSJUpload);
                        break;

                    case Service.SEND_SPACE:
                        this.worker = new Thread(StartSSUpload);
                        break;
                }

                this.worker.Start();
                while (!this.worker.IsAlive)
                {
                    Thread.Sleep(10);
                }
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // After an upload ends, uploadStarted is false and Cleanup has relabelled this button
            // Close, so a click closes the window at once.
            if (this.TryClose())
            {
                base.Close();
            }
        }

        // Returns the response HTTP body
        public string UploadFileEx(string uploadfile,
            string url, string fileFormName,
            NameValueCollection querystring,
            CookieContainer cookies)
        {
            // Query values are appended to the URL rather than sent as form fields, with no
            // encoding. For a URL without "?", UrlPart becomes "?&extra_info=x", and the Replace
            // at 660 turns that into "?extra_info=x". If the URL already contains "?", each pair
            // is appended with a leading "&".
            StringBuilder UrlPart = new StringBuilder();

            if (querystring != null)
            {
                if (!url.Contains("?"))
                {
                    UrlPart.Append("?");
                }
                foreach (string str in querystring.Keys)
                {
                    UrlPart.Append("&" + str + "=" + querystring.Get(str));
                }
            }
            Uri RequestUri = new Uri(url + UrlPart.ToString().Replace("?&", "?"));

            // The boundary is the current tick count in hex, so it changes on every call.
            string boundary = "----------" + DateTime.Now.Ticks.ToString("x");
            LogWindow.Log(String.Concat("RequestUri: ", RequestUri.ToString()));

            if (string.IsNullOrEmpty(fileFormName))
            {
                fileFormName = "file";
            }
            // Create the request and set parameters
            HttpWebRequest request = WebRequest.Create(RequestUri) as HttpWebRequest;

            // The own-server path passes null here; the SendSpace paths pass the container from
            // their earlier requests.
            request.CookieContainer = cookies;

            request.ContentType = "multipart/form-data; boundary=" + boundary;
            request.Method = "POST";

            // Build up the post message header
            StringBuilder sb = new StringBuilder();
            // The body has one file part only: a boundary line, a Content-Disposition naming the
            // form field and file, and an octet-stream type.
            sb.Append("--");
            sb.Append(boundary);
            sb.Append("\r\n");
            sb.Append("Content-Disposition: form-data; name=\"");
            sb.Append(fileFormName);
            sb.Append("\"; filename=\"");
            sb.Append(Path.GetFileName(uploadfile));
            sb.Append("\"\r\n");

            sb.Append("Content-Type: application/octet-stream");
            sb.Append("\r\n\r\n");

            string postHeader = sb.ToString();
            LogWindow.Log("postHeader: " + postHeader);

            byte[] postHeaderBytes = Encoding.UTF8.GetBytes(postHeader);
            byte[] boundaryBytes = Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");

            // The archive is opened through the shared field, so StopUpload can close it while the
            // upload is in progress.
            fsOut = new FileStream(uploadfile, FileMode.Open, FileAccess.Read);

            // The length is known in advance: header bytes, plus archive bytes, plus trailing
            // boundary bytes.
            request.ContentLength = postHeaderBytes.Length + fsOut.Length + boundaryBytes.Length;

            Stream requestStream = request.GetRequestStream();

            // Write out our post header
            requestStream.Write(postHeaderBytes, 0, postHeaderBytes.Length);

            // Write out the file contents
            int bufferLength = 4096;

            // Each 4096-byte read adds one step. For 10000 bytes, step is about 40.96, and the
            // reads of 4096, 4096 and 1808 bytes bring the total to about 122.9.
            double step = 100d / ((double)fsOut.Length / bufferLength);
            double progress = 0;

            // 4k between progress updates
            byte[] buffer = new byte[checked((uint)Math.Min(bufferLength, (int)fsOut.Length))];
            int bytesRead = 0;
            while ((bytesRead = fsOut.Read(buffer, 0, buffer.Length)) != 0)
            {
                requestStream.Write(buffer, 0, bytesRead);

                progress += step;
                TSUpdateProgressBar(progress);
            }
            // The archive is released as soon as it has been read, before the request is finished.
            CloseStreams();

            // Write out the trailing boundary
            requestStream.Write(boundaryBytes, 0, boundaryBytes.Length);
            requestStream.Close();

            RequestManager rm = new RequestManager();
            rm.CookieContainer = cookies;
            // Only a 200 response returns its body; any other status throws.
            HttpWebResponse response = rm.GetResponse(request);

            if (response.StatusCode == HttpStatusCode.OK)
            {
                return rm.GetResponseContent(response);
            }
            throw new Exception(DORDETEC.Resources.ErrorHTTPBadResponse);
        }

        /// <summary>
        /// Called on the worker after a finished or handled upload. It queues the UI work
        /// asynchronously: closing the window, or showing the outcome and closing a pending confirm
        /// dialog. The worker then releases the streams and deletes the temp archive without
        /// waiting for that UI work.
        /// </summary>
        private void Cleanup(bool uploaded)
        {
            this.Dispatch(() =>
            {
                if (this.CloseAfterUpload.IsChecked == true)
                {
                    this.Close();
                }
                else
                {
                    // Called here on the UI thread, the helper's synchronous Invoke runs inline
                    // instead of waiting on itself. A failed upload keeps its bar and says so.
                    if (uploaded)
                        this.TSUpdateProgressBar(100);
                    // The label shows either the completion text or the upload error, matching the
                    // outcome.
                    this.TSChangeProgressBarLabel(uploaded ? DORDETEC.Resources.CommonUploadComplete : DORDETEC.Resources.ErrorUploadError);
                    this.CancelButton.Content = DORDETEC.Resources.CommonClose;
                }

                // Closing the dialog ends its ShowDialog without a "yes", so TryClose returns
                // false and StopUpload is not called.
                if (this.confirmWin != null)
                {
                    this.confirmWin.Close();
                }
            });
            // This runs on the worker, after the UI work has been queued.
            this.CloseStreams();

            // Если файл существует, то удаляем его.
            if (File.Exists(tempFile))
            {
                File.Delete(tempFile);
            }
        }

        private void PrepareFiles()
        {
            // The temporary name, path and password are recreated on every call. The chat message
            // then reports the same name and password that were used to build the archive. A call
            // after a failed attempt first releases that attempt's file and archive.
            CloseStreams();
            if (File.Exists(this.tempFile))
            {
                File.Delete(this.tempFile);
            }
            // The result is eight random characters plus ".zip" in the user's temp folder, and a
            // sixteen-character password.
            this.tempFileName = GetRandomString(8) + ".zip";
            this.tempFile = Path.GetTempPath() + this.tempFileName;
            this.tempPassword = GetRandomString(16);
            // Must come after the three assignments above, because CreateArchive reads tempFile
            // and tempPassword.
            CreateArchive();
        }
    }
}
