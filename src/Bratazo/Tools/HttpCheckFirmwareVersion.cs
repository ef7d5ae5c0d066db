/*
 * Single-request form of the version check. One GET with a fixed query and a 5 second timeout
 * fetches the device's version text, the context parses it, and CheckVersion gives the result. On
 * failure the version is set to null, CheckVersion is still asked, and the error is logged. The
 * request, stream and reader are released after the try, whichever path ran.
 */
using System;
using System.Windows;
using System.Net;
using System.Text;
using System.IO;

namespace Bratazo.Tools
{
        interface IHttpCheckFirmwareVersionContext
        {
            string Address
            { get; }
            
            void VersionFromString(string version); 
            
            bool CheckVersion();

            void Log(string text);
        };


        class HttpCheckFirmwareVersion : SequenceItem
        {
            IHttpCheckFirmwareVersionContext context;

            public HttpCheckFirmwareVersion(IHttpCheckFirmwareVersionContext context)
            {
                action = "check version ...";
                error = "failed to check version";
                this.context = context;
            }

            public override bool Execute()
            {
                bool result = false;
                HttpWebRequest request = null;
                Stream receiveStream = null;
                StreamReader rdr = null;

                try
                {
                    request = (HttpWebRequest)WebRequest.Create("http://" + context.Address + "/?f=FCC352014100010001&z=88");
                    request.Timeout = 5000;
                    request.Method = "GET";
                    request.MediaType = "HTTP/1.1";
                    request.ContentType = "text/xml";
                    request.UserAgent = "e64UpgradeTool";
                    receiveStream = request.GetResponse().GetResponseStream();
                    rdr = new StreamReader(receiveStream, Encoding.UTF8);
                    string str = rdr.ReadToEnd();
                    context.VersionFromString(str);
                    result = context.CheckVersion();
                }
                catch (Exception e)
                {
                    // Asking CheckVersion after clearing the version lets the context decide what
                    // an unreadable device means.
                    context.VersionFromString(null);
                    result = context.CheckVersion();
                    context.Log("Check Version failed");
                    context.Log(e.Message);
                }
                // Set on both paths, so the step counts as finished for progress either way.
                time = EstimatedTime();
                if (request != null)
                {
                    request.Abort();
                }
                if (receiveStream != null)
                {
                    receiveStream.Close();
                }
                if (rdr != null)
                {
                    rdr.Close();
                }
                return result;
            }
        }
}
