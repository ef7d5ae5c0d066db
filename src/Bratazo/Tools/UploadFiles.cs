/*
 * Uploads every file directly in the upload folder to the device by FTP, using one passive, binary
 * connection per file. In Window1's sequence this is the folder ExtractUpgradeFile fills just
 * before. Any failure shows a message box, logs the error, closes what is open and returns false;
 * success requires every file to have been sent.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows;


namespace Bratazo.Tools
{
    interface IUploadFilesContext
    {
        string UploadPath
        { get; }

        string Address
        { get; }

        string Password
        { get; }

        byte[] Version
        { get; }

        void Log(string text);
    };


    class UploadFiles : SequenceItem
    {
        private IUploadFilesContext context;
        public UploadFiles(IUploadFilesContext context)
        {
            action = "upload files ...";
            error = "failed to upload files";
            this.context = context;
        }

        public override bool Execute()
        {
            bool result = false;
            DirectoryInfo d = null;
            FtpWebRequest ftpRequest = null;
            FtpWebResponse ftpResponse = null;
            FileStream fs = null;
            Stream s = null;

            try
            {
                d = new DirectoryInfo(context.UploadPath);

                foreach (FileInfo fi in d.GetFiles())
                {
                    int bytesRead;
                    byte[] buffer = new byte[1476];

                    // The target is the file's bare name in the FTP root of Address; subfolders of
                    // the upload path are not sent.
                    ftpRequest = (FtpWebRequest)WebRequest.Create("ftp://" + context.Address + "/" + fi.Name);
                    ftpRequest.Method = WebRequestMethods.Ftp.UploadFile;
                    ftpRequest.UsePassive = true;
                    ftpRequest.UseBinary = true;
                    ftpRequest.KeepAlive = false;
                    // Credentials are set only when the second version byte is 0, and otherwise
                    // none are given; Version needs at least two bytes.
                    if (context.Version[1] < 1)
                    {
                        ftpRequest.Credentials = new NetworkCredential("ADMIN", context.Password);
                    }
                    fs = fi.OpenRead();
                    ftpRequest.ContentLength = fs.Length;
                    s = ftpRequest.GetRequestStream();
                    // The fixed pauses of 3, 1 and 5 seconds add at least 9 seconds per file, so
                    // three files wait at least 27 seconds.
                    Thread.Sleep(3000);
                    // Copies in chunks of up to 1476 bytes; ContentLength was already set to the
                    // full file length.
                    while ((bytesRead = fs.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        s.Write(buffer, 0, bytesRead);
                    }
                    Thread.Sleep(1000);
                    s.Close();
                    fs.Close();
                    Thread.Sleep(5000);
                    // Reading the response completes the transfer; the response is closed and
                    // nulled so the cleanup below does not close it again.
                    ftpResponse = (FtpWebResponse)ftpRequest.GetResponse();
                    ftpResponse.Close();
                    ftpResponse = null;
                }
                result = true;
            }

            catch (Exception e)
            {
                // This runs on the sequence thread, so the box holds up the run until it is
                // dismissed.
                System.Windows.MessageBox.Show("Please, check connection or ETS Parameter to enable Firmware Upgrade");
                context.Log("UploadFiles failed");
                context.Log(e.Message);
            }

            if (fs != null)
            {
                fs.Close();
            }
            if (s != null)
            {
                s.Close();
            }
            if (d != null)
            {
                d = null;
            }
            // Aborting the last request ends any connection that a failure left open.
            if (ftpRequest != null)
            {
                ftpRequest.Abort();
            }
            if (ftpResponse != null)
            {
                ftpResponse.Close();
            }
            time = EstimatedTime();
            return result;
        }
    }
}
