/*
 * Gives the upgrade steps their settings and keeps their results: address and password from app
 * settings, the .zip packages beside the executable, an upload folder under the temp path, and
 * version and manufacturer bytes cut from hex replies. CheckVersion and VerifyVersion each raise a
 * volatile flag for another thread to poll. They then block on one shared AutoResetEvent until
 * VersionChecked or VersionVerified stores the answer, lowers the flag and signals.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using Bratazo.Tools;

namespace e64UpgradeTool
{
    // <summary>
    // Joins Window1 to the upgrade steps: settings, upgrade packages, the device's answers
    // and the user's answers to the version check and verification.
    // </summary>
    class e64Context : IHttpCheckFirmwareContext, IHttpCheckFirmwareVersionContext, IExtractUpgradeFileContext,
        IUploadFilesContext, IHttpResetContext, IWaitRestartContext, IHttpVerifyFirmwareVersionContext
    {
        /// <summary>
        /// Null when the Address key is missing; public so callers can replace it after
        /// construction, as the tests do.
        /// </summary>
        public string address = ConfigurationManager.AppSettings["Address"];
        public string upgradePath;
        public string upgradeFile;
        public bool manufacturerCheckEnabled;
        public volatile bool checkVersion;
        public volatile bool verifyVersion;
        public bool versionValid;
        public bool manufacturerValid;
        private byte[] version;
        private byte[] manufacturer;
        private bool userAnswer;
        private AutoResetEvent answered = new AutoResetEvent(false);

        public e64Context()
        {
            upgradePath = Tools.GetExePath(this).TrimEnd('\\');
        }

        public string[] Upgrades
        {
            get
            {
                string[] files = Directory.GetFiles(upgradePath, "*.zip");
                for (int i = 0; i < files.Length; i++)
                {
                    files[i] = Path.GetFileNameWithoutExtension(files[i]);
                }
                return files;
            }
        }

        public string UpgradePath
        { get { return upgradePath; } }

        public string UpgradeFile
        { get { return upgradeFile; } }

        /// <summary>
        /// No separator is added, so the folder lands under the temp path only when GetTempPath
        /// ends with one.
        /// </summary>
        public string UploadPath
        { get { return Tools.GetTempPath() + "e64UpgradeTool"; } }

        public string Address
        { get { return address; } }

        public string Password
        { get { return ConfigurationManager.AppSettings["Password"]; } }

        public int WaitTime
        { get { return 30000; } }

        public bool VersionCheckEnabled
        { get { return true; } }

        public bool ManufacturerCheckEnabled
        { get { return manufacturerCheckEnabled; } }

        public byte[] Version
        { get { return version; } }

        public byte[] Manufacturer
        { get { return manufacturer; } }

        public void VersionFromString(string text)
        {
            // Cleared first because LastBytes can throw on bad text; the flag then stays false
            // while version keeps its old bytes.
            versionValid = false;
            version = LastBytes(text, 4);
            versionValid = version != null;
        }

        public void ManufacturerFromString(string text)
        {
            manufacturerValid = false;
            manufacturer = LastBytes(text, 2);
            manufacturerValid = manufacturer != null;
        }

        // the device answers a read with its confirmation telegram as hex text, the value at its end
        private static byte[] LastBytes(string text, int count)
        {
            if (text == null)
            {
                return null;
            }
            // Hex text of 2n characters gives n bytes; an odd last character is dropped, and a
            // non-hex pair makes byte.Parse throw.
            byte[] telegram = new byte[text.Length / 2];
            for (int i = 0; i < telegram.Length; i++)
            {
                telegram[i] = byte.Parse(text.Substring(2 * i, 2), NumberStyles.AllowHexSpecifier);
            }
            byte[] value = new byte[count];
            // Takes the last count bytes: a 13-byte reply with count 4 copies indexes 9 to 12; a
            // reply shorter than count throws.
            Array.Copy(telegram, telegram.Length - count, value, 0, count);
            return value;
        }

        public bool CheckVersion()
        {
            checkVersion = true;
            // Blocks until an answer arrives, so calling it on the answering thread would never
            // return.
            answered.WaitOne();
            return userAnswer;
        }

        public void VersionChecked(bool answer)
        {
            userAnswer = answer;
            // Lowered before Set so the poller does not answer twice. Either answer method
            // releases whichever question waits, and an answer given while none waits stays
            // signalled for the next question.
            checkVersion = false;
            answered.Set();
        }

        public bool VerifyVersion()
        {
            verifyVersion = true;
            answered.WaitOne();
            return userAnswer;
        }

        public void VersionVerified(bool answer)
        {
            userAnswer = answer;
            verifyVersion = false;
            answered.Set();
        }

        public void Log(string text)
        {
            Trace.WriteLine(text);
        }

        public void Clear()
        {
            DirectoryInfo uploadDirectory = new DirectoryInfo(UploadPath);
            if (uploadDirectory.Exists)
            {
                uploadDirectory.Delete(true);
            }
        }
    }
}
