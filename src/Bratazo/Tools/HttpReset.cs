/*
 * Sends one GET with a fixed reset query to the device at Address, then marks the step finished.
 * Exceptions from the request are swallowed, and the request and response stream are released
 * afterwards.
 */
using System;
using System.Windows;
using System.Net;
using System.Threading;
using System.IO;

namespace Bratazo.Tools
{
    interface IHttpResetContext
    {
        string UpgradePath
        {
            get;
        }

        string Address
        { get; }

        string Password
        { get; }
    };


    
    class HttpReset : SequenceItem
    {
        private IHttpResetContext context;
        public HttpReset(IHttpResetContext context)
        {
            action = "reset device ...";
            error = "failed to reset device";
            this.context = context;
        }

        public override bool Execute()
        {
            HttpWebRequest request = null;
            Stream receiveStream = null;
            bool success = true;
            Random r = new Random();
            // Next excludes its upper bound, so z gets a value from 1,000,000,000 to 1,999,999,999
            // and each reset URL differs from the previous one.
            int rNumber = r.Next(1000000000, 2000000000);

            try
            {
                request = (HttpWebRequest)WebRequest.Create("http://" + context.Address + "/?x=F6C35101DA000100011A0000&z="+rNumber.ToString());
                request.Timeout = 5000;
                request.Method = "GET";
                request.MediaType = "HTTP/1.1";
                request.ContentType = "text/xml";
                request.UserAgent = "e64UpgradeTool";
                // Only the response is awaited; its body is never read before the stream is
                // closed.
                receiveStream = request.GetResponse().GetResponseStream();
                success = true;
            }
            catch (Exception)
            {
            }
            if (request != null)
            {
                request.Abort();
            }
            if (receiveStream != null)
            {
                receiveStream.Close();
            }
            time = EstimatedTime();
            return success;
        }
    }
}
