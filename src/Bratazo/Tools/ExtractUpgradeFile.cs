/*
 * Unpacks the upgrade package into the upload folder. The folder is created if needed and the
 * files directly in it are deleted. Each package part is then copied to a file whose path is the
 * part's URI below that folder. A part that resolves outside the folder stops the extraction. On
 * success the step marks itself finished for progress; on any failure it closes what is open, logs
 * the message and returns false.
 */
using System;
using System.IO;
using System.IO.Packaging;

namespace Bratazo.Tools
{
    interface IExtractUpgradeFileContext
    {
        string UploadPath
        { get; }

        string UpgradeFile
        { get; }

        void Log(string text);
    }

    class ExtractUpgradeFile : SequenceItem
    {
        private IExtractUpgradeFileContext context;


        public ExtractUpgradeFile(IExtractUpgradeFileContext context)
        {
            action = "extract upgrade file";
            error = "failed to extract upgrade file";
            this.context = context;
        }

        public override bool Execute()
        {
            bool result = false;
            Package package = null;
            FileStream fileStream = null;

            try
            {
                DirectoryInfo uploadDirectory = new DirectoryInfo(context.UploadPath);
                if (!uploadDirectory.Exists)
                {
                    uploadDirectory.Create();
                }
                // Only files directly in the folder are removed; subfolders and their contents
                // stay.
                foreach (FileInfo file in uploadDirectory.GetFiles())
                {
                    file.Delete();
                }
                string baseFolder = Path.GetFullPath(context.UploadPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                    + Path.DirectorySeparatorChar;
                package = Package.Open(context.UpgradeFile, FileMode.Open);
                byte[] buffer = new byte[4096];
                foreach (System.IO.Packaging.PackagePart packagePart in package.GetParts())
                {
                    // Part URIs start with a slash, so Substring(1) drops it, turning /fw/app.bin
                    // into <UploadPath>\fw/app.bin; GetFullPath resolves any .. segments before
                    // the containment check.
                    string targetPath = Path.GetFullPath(context.UploadPath + "\\" + packagePart.Uri.OriginalString.Substring(1));
                    if (!targetPath.StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase))
                    {
                        package.Close();
                        throw new IOException("package part outside upload folder: " + packagePart.Uri.OriginalString);
                    }
                    // FileMode.Create replaces any existing file of the same name.
                    fileStream = System.IO.File.Open(targetPath,
                    FileMode.Create);
                    Stream part = packagePart.GetStream();
                    int read;

                    // Copies in chunks of up to 4096 bytes and writes only the count that Read
                    // returned.
                    while ((read = part.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        fileStream.Write(buffer, 0, read);
                    }
                    fileStream.Close();
                }
                package.Close();
                result = true;
                // Set only on success, so a failed extraction adds nothing to the sequence
                // progress.
                time = EstimatedTime();
            }
            catch (Exception e)
            {
                if (fileStream != null)
                {
                    fileStream.Close();
                }
                if (package != null)
                {
                    package.Close();
                }
                context.Log("ExtractUpgradeFile failed");
                context.Log(e.Message);
            }
            return result;
        }
    }
}
