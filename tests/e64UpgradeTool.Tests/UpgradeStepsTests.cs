using System;
using System.IO;
using System.IO.Packaging;
using System.Threading;
using Bratazo.Tools;
using Stubs;
using Xunit;

namespace e64UpgradeTool.Tests
{
    // The upgrade steps through e64Context, run by Sequence as Window1 runs them, against the device stand-in.
    public class UpgradeStepsTests : IDisposable
    {
        private static readonly byte[] firmware = { 1, 2, 3, 4, 5 };
        private string folder;
        private Device device;
        private e64Context context;
        /// <summary>
        /// Set when Run answers a question, so tests can assert that the step asked.
        /// </summary>
        private bool asked;
        private double progress;

        public UpgradeStepsTests()
        {
            folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            // Pointed at the folder so the extracted files are expected under it; the variable is
            // process-wide.
            Environment.SetEnvironmentVariable("TEMP", folder);
            device = new Device("0B000102", "00EF", 0, 0, folder);
            context = new e64Context();
            context.address = "localhost:" + device.httpPort;
            context.upgradePath = folder;
            context.manufacturerCheckEnabled = true;
        }

        public void Dispose()
        {
            device.Stop();
            Directory.Delete(folder, true);
        }

        // runs the steps, answering the version check and verification as Window1's user would; returns the error
        private string Run(bool answer, params SequenceItem[] items)
        {
            Sequence sequence = new Sequence();
            foreach (SequenceItem item in items)
            {
                sequence.Add(item);
            }
            sequence.Start();
            // A step that never ends fails the test after 60 seconds instead of hanging it; the
            // flags are polled every 10 ms.
            DateTime end = DateTime.Now.AddSeconds(60);
            while (sequence.IsActive() && DateTime.Now < end)
            {
                if (context.checkVersion)
                {
                    asked = true;
                    // The answer method lowers the flag before releasing the step, so each
                    // question is answered once.
                    context.VersionChecked(answer);
                }
                if (context.verifyVersion)
                {
                    asked = true;
                    context.VersionVerified(answer);
                }
                Thread.Sleep(10);
            }
            Assert.False(sequence.IsActive(), "sequence did not end");
            // Both flags must be down: every question raised was answered.
            Assert.False(context.checkVersion || context.verifyVersion, "answer not taken");
            progress = sequence.GetProgress();
            string error = null;
            // error starts null; the success tests expect it still null here.
            sequence.GetCurrentError(ref error);
            return error;
        }

        private string MakePackage()
        {
            // Package.Open writes an Open Packaging zip, so the part below becomes the entry
            // firmware.bin beside a [Content_Types].xml entry.
            string path = Path.Combine(folder, "Bacnet_BRATAZO_full.zip");
            using (Package package = Package.Open(path, FileMode.Create))
            {
                PackagePart part = package.CreatePart(new Uri("/firmware.bin", UriKind.Relative), "application/octet-stream");
                using (Stream stream = part.GetStream())
                {
                    stream.Write(firmware, 0, firmware.Length);
                }
            }
            return path;
        }

        [Fact]
        public void UpgradesListsThePackagesBesideTheTool()
        {
            // Empty files are enough because Upgrades only lists names; the .txt file checks that
            // other extensions are left out.
            File.WriteAllText(Path.Combine(folder, "Bacnet_BRATAZO_full.zip"), "");
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "");

            Assert.Equal(new[] { "Bacnet_BRATAZO_full" }, context.Upgrades);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CheckFirmwareReadsVersionAndManufacturerAndReturnsTheAnswer(bool answer)
        {
            string error = Run(answer, new HttpCheckFirmware(context));

            Assert.True(asked);
            Assert.True(context.versionValid);
            Assert.True(context.manufacturerValid);
            Assert.Equal(new byte[] { 0x0B, 0x00, 0x01, 0x02 }, context.Version);
            Assert.Equal(new byte[] { 0x00, 0xEF }, context.Manufacturer);
            // Answering no makes the step fail with this text.
            Assert.Equal(answer ? null : "failed to check version/manufacturer", error);
        }

        [Fact]
        public void CheckFirmwareWithNoDeviceLeavesTheVersionInvalidAndStillAsks()
        {
            // A valid version is set first so the test shows the failed read clears it: this
            // 13-byte reply ends in 0B 00 01 02.
            context.VersionFromString("FBC3520141000100010B000102");
            device.Stop();

            string error = Run(true, new HttpCheckFirmware(context));

            Assert.True(asked);
            Assert.False(context.versionValid);
            // Answering yes after the failed read still ends the step without an error.
            Assert.Null(error);
        }

        [Fact]
        public void CheckFirmwareVersionReadsTheVersion()
        {
            string error = Run(true, new HttpCheckFirmwareVersion(context));

            Assert.Null(error);
            Assert.True(asked);
            Assert.True(context.versionValid);
            Assert.Equal(new byte[] { 0x0B, 0x00, 0x01, 0x02 }, context.Version);
        }

        [Fact]
        public void ExtractUpgradeFileWritesThePackageAndClearRemovesIt()
        {
            context.upgradeFile = MakePackage();

            Assert.Null(Run(true, new ExtractUpgradeFile(context)));
            // firmware.bin is expected in the e64UpgradeTool folder under TEMP, matching the
            // context's UploadPath.
            string extracted = Path.Combine(folder, "e64UpgradeTool", "firmware.bin");
            Assert.Equal(firmware, File.ReadAllBytes(extracted));

            context.Clear();
            Assert.False(File.Exists(extracted));
        }

        [Fact]
        public void ResetReachesTheDevice()
        {
            Assert.Null(Run(true, new HttpReset(context)));
            Assert.Equal(1, device.restarts);
        }

        [Fact]
        public void VerifyFirmwareVersionReadsTheVersionAndReturnsTheAnswer()
        {
            Assert.Equal("failed to verify version", Run(false, new HttpVerifyFirmwareVersion(context)));
            Assert.True(asked);
            Assert.True(context.versionValid);
            Assert.Equal(new byte[] { 0x0B, 0x00, 0x01, 0x02 }, context.Version);
        }

        [Fact]
        public void SequenceRunsTheUpgradeToTheEnd()
        {
            context.upgradeFile = MakePackage();

            string error = Run(true, new HttpCheckFirmware(context), new ExtractUpgradeFile(context),
                new HttpReset(context), new HttpVerifyFirmwareVersion(context));

            Assert.Null(error);
            // Progress reads 100 once all four steps have run.
            Assert.Equal(100.0, progress);
            Assert.Equal(1, device.restarts);
            Assert.True(File.Exists(Path.Combine(folder, "e64UpgradeTool", "firmware.bin")));
        }

        [Fact]
        public void SequenceAnsweredNoAtTheCheckStopsWithItsError()
        {
            context.upgradeFile = MakePackage();

            string error = Run(false, new HttpCheckFirmware(context), new ExtractUpgradeFile(context),
                new HttpReset(context), new HttpVerifyFirmwareVersion(context));

            Assert.Equal("failed to check version/manufacturer", error);
            // Answering no at the first step stops the sequence before the reset and before
            // extraction creates the upload folder.
            Assert.Equal(0, device.restarts);
            Assert.False(Directory.Exists(Path.Combine(folder, "e64UpgradeTool")));
        }
    }
}
