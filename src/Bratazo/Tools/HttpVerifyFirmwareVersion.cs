/*
 * Reads the device's version after the upgrade and lets the context verify it. Up to three
 * attempts are made, each a GET with a fixed query and a 5 second timeout. The first attempt that
 * fetches, parses and verifies the version without an exception ends the loop, and its
 * VerifyVersion answer becomes the result. If all three attempts fail, the version is cleared and
 * VerifyVersion is asked once more.
 */
using System;
using System.Windows;
using System.Net;
using System.Threading;
using System.Text;
using System.IO;


namespace Bratazo.Tools
{
    interface IHttpVerifyFirmwareVersionContext
    {
        string Address
        { get; }

        void VersionFromString(string version);

        bool VerifyVersion();

        void Log(string text);
    };


    class HttpVerifyFirmwareVersion : SequenceItem
    {
        IHttpVerifyFirmwareVersionContext context;

        public HttpVerifyFirmwareVersion(IHttpVerifyFirmwareVersionContext context)
        {
            action = "verify version ...";
            error = "failed to verify version";
            this.context = context;
        }

        public override bool Execute()
        {
            HttpWebRequest request = null;
            Stream receiveStream = null;
            StreamReader rdr = null;
            bool result = false;
            bool success = false;

            // If every request times out, the three attempts take about 3 × 5 s = 15 s before the
            // fallback below.
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    request = (HttpWebRequest)WebRequest.Create("http://" + context.Address + "/?x=FCC352014100010001&z=88");
                    request.Timeout = 5000;
                    request.Method = "GET";
                    request.MediaType = "HTTP/1.1";
                    request.ContentType = "text/xml";
                    request.UserAgent = "e64UpgradeTool";
                    receiveStream = request.GetResponse().GetResponseStream();
                    rdr = new StreamReader(receiveStream, Encoding.UTF8);
                    string str = rdr.ReadToEnd();
                    rdr.Close();
                    context.VersionFromString(str);
                    result = context.VerifyVersion();
                    // success only means the exchange completed, not that the version matched; a
                    // false VerifyVersion still ends the loop.
                    success = true;
                }
                catch (Exception)
                {
                }
                // Each attempt releases and nulls its objects, so the next attempt starts clean
                // and nothing is closed twice.
                if (request != null)
                {
                    request.Abort();
                    request = null;
                }
                if (receiveStream != null)
                {
                    receiveStream.Close();
                    receiveStream = null;
                }
                if (rdr != null)
                {
                    rdr.Close();
                    rdr = null;
                }
                if (success)
                {
                    break;
                }
            }
            if (!success)
            {
                context.VersionFromString(null);  // to force result false
                result = context.VerifyVersion();
            }
            time = EstimatedTime();
            return result;
        }
    }
}
