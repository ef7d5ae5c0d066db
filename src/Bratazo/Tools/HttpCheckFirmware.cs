/*
 * Reads the device's version and, if enabled, its manufacturer over HTTP, then lets the context
 * judge them. Each enabled request is a GET on Address with a fixed query and a 5 second timeout.
 * Its UTF-8 body goes to VersionFromString or ManufacturerFromString, and CheckVersion then gives
 * the step's result. On an exception the version is set to null before CheckVersion is asked, so a
 * failed read still returns the context's answer. The step is marked finished whether or not the
 * reads succeeded.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Windows;

namespace Bratazo.Tools
{
    interface IHttpCheckFirmwareContext
    {
        bool VersionCheckEnabled { get; }

        bool ManufacturerCheckEnabled { get; }

        string Address { get; }

        void VersionFromString(string version);

        void ManufacturerFromString(string manufacturer);

        bool CheckVersion();

        void Log(string text);
    };



    class HttpCheckFirmware : SequenceItem
    {
        IHttpCheckFirmwareContext context;

        public HttpCheckFirmware(IHttpCheckFirmwareContext context)
        {
            action = "check version ...";
            error = "failed to check version/manufacturer";
            this.context = context;
        }

        public override bool Execute()
        {
            bool result=false;
            HttpWebRequest request = null;
            Stream receiveStream = null;
            StreamReader rdr = null;

            try
            {
                // With both checks disabled no request is sent and CheckVersion alone decides the
                // result.
                if (context.VersionCheckEnabled)
                {
                    request = (HttpWebRequest)WebRequest.Create("http://" + context.Address + "/?x=FCC352014100010001&z=88");
                    request.Timeout = 5000;
                    request.Method = "GET";
                    request.MediaType = "HTTP/1.1";
                    request.ContentType = "text/xml";
                    request.UserAgent = "UpgradeTool";
                    receiveStream = request.GetResponse().GetResponseStream();
                    rdr = new StreamReader(receiveStream, Encoding.UTF8);
                    string str = rdr.ReadToEnd();
                    context.VersionFromString(str);
                    // The request and stream are closed and nulled after each read, so the cleanup
                    // at the end only releases what a failure left open.
                    request.Abort();
                    receiveStream.Close();
                    request = null;
                    receiveStream = null;
                }
                if (context.ManufacturerCheckEnabled)
                {
                    request = (HttpWebRequest)WebRequest.Create("http://" + context.Address + "/?x=FCC352010C00010001&z=88");
                    request.Timeout = 5000;
                    request.Method = "GET";
                    request.MediaType = "HTTP/1.1";
                    request.ContentType = "text/xml";
                    request.UserAgent = "UpgradeTool";
                    receiveStream = request.GetResponse().GetResponseStream();
                    rdr = new StreamReader(receiveStream, Encoding.UTF8);
                    string str = rdr.ReadToEnd();
                    context.ManufacturerFromString(str);
                    request.Abort();
                    receiveStream.Close();
                    request = null;
                    receiveStream = null;
                }
                result = context.CheckVersion();
            }
            catch (Exception e)
            {
                // Null stands for an unreadable version; a manufacturer read before the failure is
                // left in the context as it was.
                context.VersionFromString(null);
                result = context.CheckVersion();
                context.Log("Check Version failed");
                context.Log(e.Message);
            }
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
