/*
 * Static helpers that build folder paths ending in a backslash and turn a MAC address into text.
 */
using System.IO.Packaging;
using System;

namespace Bratazo.Tools
{
    class Tools
    {
        static public string GetExePath(object obj)
        {
            Uri uri = new Uri(obj.GetType().Assembly.CodeBase);
            string path = uri.LocalPath;
            // Cuts after the last backslash, so the folder keeps its trailing separator:
            // C:\app\tool.exe gives C:\app\.
            int index = path.LastIndexOf('\\');
            return path.Substring(0, index + 1);
        }
        static public string GetTempPath()
        {
            string tempPath = System.Environment.GetEnvironmentVariable("TEMP");
            // Appends a backslash to the TEMP environment variable so file names can be
            // concatenated directly.
            return tempPath + "\\";
        }
        static public string MacToString(byte[] macAddress)
        {
            string res;
            res = macAddress[0].ToString("x2");
            // Writes bytes 0 to 5 as lowercase two-digit hex joined by dashes, giving e.g.
            // 00-1a-2b-3c-4d-5e; the array needs at least six bytes.
            for (int i = 1; i < 6; i++)
            {
                res += "-" + macAddress[i].ToString("x2");
            }
            return res;
        }
    }
}
