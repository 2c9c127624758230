/*
 * Drives the DVR encoder from PelnoVoManager against a dvr-standin process that each test starts
 * through DvrStandIn, checking both what the encoder reports and the command lines the process
 * logged. xUnit builds a new instance for each test, so every test gets a fresh encoder whose
 * fileTemplate points into the temporary directory. OpenOnStandIn then starts the process with the
 * media type it should report and opens the encoder on it. Dispose closes the encoder before
 * ending the process. Many assertions pair a refused call with the error code it must leave.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using PelnoVo;
using Xunit;

namespace PelnoVo.Tests
{
    // The DVR encoder through PelnoVoManager, with UDP signalling, on the DVR stand-in.
    public class DvrEncoderTests : WithTempDirectory
    {
        /// <summary>
        /// useWinMsg 0 selects UDP signalling and 5000 is the UDP port;
        /// OpenReadsTheMediaTypeAndSignalsBackByUdp expects that port in the signal command sent on
        /// Open.
        /// </summary>
        readonly INETmcEncoder m_encoder = PelnoVoManager.CreateDVR(0, 0x401, 0, 5000);
        DvrStandIn m_dvr;

        public DvrEncoderTests()
        {
            m_encoder.SetProperty("encoderIP", "127.0.0.1");
            // Only a directory and base name are given; the tests expect the media type the
            // process reports to add the extension, as in dvrrec.mpg.
            m_encoder.fileTemplate = Path.Combine(m_dir, "dvrrec");
        }

        /// <summary>
        /// Must run before any call that needs an open encoder: it starts the process, points
        /// cmdport at its port, and fails the test with the encoder's own message if Open returns
        /// false.
        /// </summary>
        void OpenOnStandIn(string a_mediaType)
        {
            m_dvr = new DvrStandIn(a_mediaType);
            m_encoder.SetProperty("cmdport", m_dvr.Port);
            Assert.True(m_encoder.Open(), m_encoder.getErrorMessage());
        }

        /// <summary>
        /// The encoder is closed while the process still runs, so the commands Close sends still
        /// reach it; m_dvr stays null in tests that never call OpenOnStandIn.
        /// </summary>
        public override void Dispose()
        {
            m_encoder.Close();
            if (m_dvr != null) m_dvr.Dispose();
            base.Dispose();
        }

        [DllImport("mnetsdk.dll")]
        static extern int mnapi_udp_openEx(string a_hostName, int a_portNo);
        [DllImport("mnetsdk.dll")]
        static extern int mnapi_udp_close(int a_handle);

        // the UDP handle the MediaNET SDK gives out next
        static int NextUdpHandle()
        {
            // Port 1 is only a target for the open; the handle is closed at once so the probe
            // itself holds nothing.
            int handle = mnapi_udp_openEx("127.0.0.1", 1);
            mnapi_udp_close(handle);
            return handle;
        }

        [Fact]
        public void OpenReadsTheMediaTypeAndSignalsBackByUdp()
        {
            // The handle taken before Open is compared at the end with the one handed out after
            // Close, and the test expects them to be equal.
            int handle = NextUdpHandle();
            OpenOnStandIn("avi");
            Assert.True(m_encoder.isOpen());
            Assert.Equal("avi", m_encoder.getMediaType());
            Assert.Equal("MP4", m_encoder.getMediaCodec());
            Assert.Equal("Encoder Ready", m_encoder.getErrorMessage());
            // Single fails unless Open sent the signal command exactly once; its third word is the
            // UDP port and its fourth the address to signal back to, which must parse as IPv4.
            string signal = m_dvr.Commands.Single(c => c.StartsWith("signal udp ", StringComparison.Ordinal));
            string[] words = signal.Split(' ');
            Assert.Equal("5000", words[2]);
            Assert.Equal(AddressFamily.InterNetwork, IPAddress.Parse(words[3]).AddressFamily);

            m_encoder.Close();
            Assert.False(m_encoder.isOpen());
            Assert.Contains("set loadRegBackup", m_dvr.Commands);
            Assert.Equal(handle, NextUdpHandle());
        }

        [Fact]
        public void OpenWithNothingAnsweringIsOffLine()
        {
            // A port just released by FreePort is expected to have nothing listening on it, so
            // Open must fail.
            m_encoder.SetProperty("cmdport", DvrStandIn.FreePort());
            // Counting the entries of /proc/self/fd before and after the failed Open checks that
            // it leaves no extra descriptor open; this works only where /proc exists, as on Linux.
            int descriptors = Directory.GetFileSystemEntries("/proc/self/fd").Length;
            Assert.False(m_encoder.Open());
            Assert.Equal(3, m_encoder.getErrorCode());
            Assert.Equal("Encoder OffLine", m_encoder.getErrorMessage());
            Assert.False(m_encoder.isOpen());
            Assert.Equal(descriptors, Directory.GetFileSystemEntries("/proc/self/fd").Length);
        }

        [Fact]
        public void RecordTakesNameAndTimecodeFromTheDvrUntilStop()
        {
            OpenOnStandIn("mpg");
            // Record with no arguments uses fileTemplate; fileName then holds the bare name, not
            // the full path that the MP4 encoder gives.
            Assert.True(m_encoder.Record());
            Assert.True(File.Exists(Path.Combine(m_dir, "dvrrec.mpg")));
            Assert.Equal("dvrrec.mpg", m_encoder.fileName);
            Assert.InRange(m_encoder.recTimecode, 0, 5);
            // A second Record while one runs is refused with 513, and a Stop with nothing
            // recording with 514.
            Assert.False(m_encoder.Record(5));
            Assert.Equal(513, m_encoder.getErrorCode());
            Assert.True(m_encoder.Stop());
            Assert.False(m_encoder.Stop());
            Assert.Equal(514, m_encoder.getErrorCode());

            // This template has no %FILENUM%, so the number 2 does not enter the name: second.mpg.
            Assert.True(m_encoder.Record(Path.Combine(m_dir, "second"), 10, 2));
            Assert.True(File.Exists(Path.Combine(m_dir, "second.mpg")));
            Assert.True(m_encoder.Stop());
        }

        [Fact]
        public void StillTurnsTheDvrBitmapIntoAJpeg()
        {
            OpenOnStandIn("mpg");
            string file = Path.Combine(m_dir, "still.jpg");
            // Still must leave only the JPEG: the bitmap written for it is converted, and no
            // still.bmp remains beside it.
            Assert.True(m_encoder.Still(file));
            using (Image image = Image.FromFile(file))
                Assert.Equal(ImageFormat.Jpeg, image.RawFormat);
            Assert.False(File.Exists(Path.Combine(m_dir, "still.bmp")));
            Assert.Equal(file, m_encoder.stillName);
            Assert.Equal(1, m_encoder.stillNumber);
        }

        [Fact]
        public void StillRequestThenStillSaveMovesTheStill()
        {
            OpenOnStandIn("mpg 2000"); // a DVR that takes 2 s to save its still
            string requested = Path.Combine(m_dir, "request.jpg");
            string saved = Path.Combine(m_dir, "saved.jpg");
            // StillRequest already puts a file at the requested name, and StillSave later moves
            // it.
            Assert.True(m_encoder.StillRequest(requested));
            Assert.Equal(requested, m_encoder.stillName);
            Assert.True(File.Exists(requested));
            // Saving into a directory that does not exist fails with 5 and must leave the
            // requested file in place, so a later StillSave can still move it.
            Assert.False(m_encoder.StillSave(Path.Combine(m_dir, "missing", "saved.jpg")));
            Assert.Equal(5, m_encoder.getErrorCode());
            Assert.True(File.Exists(requested));
            Assert.True(m_encoder.StillSave(saved));
            Assert.False(File.Exists(requested));
            using (Image image = Image.FromFile(saved))
                Assert.Equal(ImageFormat.Jpeg, image.RawFormat);
        }

        [Fact]
        public void ClipIsNamedFromTheTemplate()
        {
            OpenOnStandIn("mpg");
            // %FILENUM% takes clipNumber, giving clip4 plus the .mpg extension that comes from the
            // media type; the logged clipstart command carries the full path.
            m_encoder.clipTemplate = Path.Combine(m_dir, "clip%FILENUM%");
            m_encoder.clipNumber = 4;
            Assert.True(m_encoder.ClipOpen());
            Assert.True(m_encoder.ClipRecord());
            string file = Path.Combine(m_dir, "clip4.mpg");
            Assert.True(File.Exists(file));
            Assert.Equal(file, m_encoder.clipName);
            Assert.Contains("clipstart " + file, m_dvr.Commands);
            Assert.True(m_encoder.ClipStop());
            Assert.False(m_encoder.ClipStop());
            Assert.Equal(514, m_encoder.getErrorCode());
            Assert.True(m_encoder.ClipClose());
        }

        [Fact]
        public void BlackBoxRecordsUntilStopped()
        {
            OpenOnStandIn("mpg");
            Assert.True(m_encoder.BlackBoxOpen());
            Assert.True(m_encoder.BlackBoxRecord());
            // No blackbox template is set, yet the expected name is blackbox1.mpg in the same
            // directory as the file template.
            string file = Path.Combine(m_dir, "blackbox1.mpg");
            Assert.Equal(file, m_encoder.blackboxName);
            Assert.True(File.Exists(file));
            Assert.True(m_encoder.isBlackBoxRecording());
            Assert.InRange(m_encoder.blackboxTimecode, 0, 5);
            // Writing the timecode moves the count to 30, and it keeps running from there, hence a
            // window of 30 to 32 s rather than an exact value.
            m_encoder.blackboxTimecode = 30;
            Assert.InRange(m_encoder.blackboxTimecode, 30, 32);
            Assert.True(m_encoder.BlackBoxStop());
            Assert.False(m_encoder.isBlackBoxRecording());
            Assert.True(m_encoder.BlackBoxClose());
            Assert.False(m_encoder.isBlackBoxOpen());
        }

        [Fact]
        public void BasePathsMapTheNamesSentToTheDvr()
        {
            string local = Path.Combine(m_dir, "local");
            string remote = Path.Combine(m_dir, "remote");
            Directory.CreateDirectory(Path.Combine(local, "day"));
            Directory.CreateDirectory(Path.Combine(remote, "day"));
            // Names under localBasePath reach the process rewritten under remoteBasePath, so
            // local/day/rec arrives as remote/day/rec; that is why both day directories are made.
            Assert.True(m_encoder.SetProperty("localBasePath", local));
            Assert.True(m_encoder.SetProperty("remoteBasePath", remote));
            Assert.Equal(remote, m_encoder.GetProperty("remoteBasePath"));
            // Each ListProperties entry has the name first, the type third (S for a string) and
            // the current value fourth.
            Assert.Contains(m_encoder.ListProperties(), p => p[0] == "remoteBasePath" && p[2] == "S" && p[3] == remote);
            m_encoder.fileTemplate = Path.Combine(local, "day", "rec");
            OpenOnStandIn("mpg");

            Assert.True(m_encoder.Record());
            Assert.True(File.Exists(Path.Combine(remote, "day", "rec.mpg")));
            // The file written under the remote path is s.bmp, while stillName keeps the local
            // JPEG name the caller gave.
            Assert.True(m_encoder.Still(Path.Combine(local, "day", "s.jpg")));
            Assert.True(File.Exists(Path.Combine(remote, "day", "s.bmp")));
            Assert.Equal(Path.Combine(local, "day", "s.jpg"), m_encoder.stillName);

            // Only the directory part is mapped: store_path becomes remote/day and store_prefix
            // the base name next, while the two empty templates give empty clip and still fields.
            m_encoder.SyncFileTemplates(Path.Combine(local, "day", "next"), "", "");
            Assert.Contains("set setup store_path=\"" + Path.Combine(remote, "day") + "\" store_prefix=\"next\" clip_path=\"\" clip_prefix=\"\" still_path=\"\" still_prefix=\"\"", m_dvr.Commands);
        }

        [Fact]
        public void CallsBeforeOpenAnswerNotOpen()
        {
            // Record, Stop, Still and ClipRecord before Open give 256, while BlackBoxOpen gives
            // 4096, the code the MP4 encoder gives for its missing black box.
            Assert.False(m_encoder.Record());
            Assert.Equal(256, m_encoder.getErrorCode());
            Assert.False(m_encoder.Stop());
            Assert.Equal(256, m_encoder.getErrorCode());
            Assert.False(m_encoder.Still(Path.Combine(m_dir, "still.jpg")));
            Assert.Equal(256, m_encoder.getErrorCode());
            Assert.False(m_encoder.ClipRecord());
            Assert.Equal(256, m_encoder.getErrorCode());
            Assert.False(m_encoder.BlackBoxOpen());
            Assert.Equal(4096, m_encoder.getErrorCode());
        }
    }
}
