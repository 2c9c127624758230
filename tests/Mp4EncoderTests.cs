using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using PelnoVo;
using Xunit;

namespace PelnoVo.Tests
{
    // The MP4 encoder through PelnoVoManager, on the mp4sdk stand-in.
    public class Mp4EncoderTests : WithTempDirectory
    {
        /// <summary>
        /// The three message ids are for the encoder, the clip encoder and the countdown encoder
        /// callbacks.
        /// </summary>
        readonly INETmcEncoder m_encoder = PelnoVoManager.CreateMP4(0, 0x401, 0x402, 0x403);

        public Mp4EncoderTests()
        {
            m_encoder.SetProperty("encoderIP", "127.0.0.1");
        }

        public override void Dispose()
        {
            m_encoder.Close();
            base.Dispose();
        }

        [Fact]
        public void OpenReportsStatusAndCloseEndsIt()
        {
            // The info must begin with the class name and its version. The status reads OFFLINE
            // before Open, CONNECTED after it and CLOSED after Close.
            Assert.StartsWith("PelnoVoMP4,1.1.17-0", m_encoder.getEncoderInfo());
            Assert.Equal("OFFLINE", m_encoder.getEncoderStatus());

            Assert.True(m_encoder.Open());
            Assert.True(m_encoder.isOpen());
            Assert.Equal("CONNECTED", m_encoder.getEncoderStatus());
            Assert.Equal(0, m_encoder.getErrorCode());

            m_encoder.Close();
            Assert.False(m_encoder.isOpen());
            Assert.Equal("CLOSED", m_encoder.getEncoderStatus());
        }

        [Fact]
        public void OpenWithoutAnAddressTakesTheSdkError()
        {
            // With an empty address Open fails with code 3 and the library's message, and the
            // status reads ENCODER BUSY rather than OFFLINE.
            m_encoder.SetProperty("encoderIP", "");
            Assert.False(m_encoder.Open());
            Assert.Equal("ENCODER BUSY", m_encoder.getEncoderStatus());
            Assert.Equal(3, m_encoder.getErrorCode());
            Assert.Equal("Encoder address is empty", m_encoder.getErrorMessage());
        }

        [Fact]
        public void PropertiesFollowTheirRules()
        {
            int value = 0;
            // SetProperty takes an int or a string, and GetProperty gives back a string or fills
            // an int by ref; 81 set as an int reads back as the string 81.
            Assert.True(m_encoder.SetProperty("cmdport", 81));
            Assert.Equal("81", m_encoder.GetProperty("cmdport"));
            Assert.True(m_encoder.SetProperty("rtspport", "7000"));
            Assert.True(m_encoder.GetProperty("rtspport", ref value));
            Assert.Equal(7000, value);
            // A value that is not a number is still accepted with true, yet the port reads back as
            // 6001.
            Assert.True(m_encoder.SetProperty("videoport", "not a port"));
            Assert.Equal("6001", m_encoder.GetProperty("videoport"));
            // username is another name for encoderUser, and clipPreRollSecs for clipPreRoll.
            // version is refused, and an unknown name is refused on set and reads back as an empty
            // string.
            Assert.True(m_encoder.SetProperty("username", "operator"));
            Assert.Equal("operator", m_encoder.GetProperty("encoderUser"));
            Assert.False(m_encoder.SetProperty("version", "2.0"));
            Assert.False(m_encoder.SetProperty("noSuchProperty", 1));
            Assert.Equal("", m_encoder.GetProperty("noSuchProperty"));

            Assert.True(m_encoder.Open());
            // volume is set only after Open in this test; ListProperties reports it with type N
            // and the value as text.
            Assert.True(m_encoder.SetProperty("volume", 40));
            Assert.True(m_encoder.GetProperty("volume", ref value));
            Assert.Equal(40, value);
            Assert.Contains(m_encoder.ListProperties(), p => p[0] == "volume" && p[2] == "N" && p[3] == "40");
            Assert.True(m_encoder.SetProperty("mute", 0));
            Assert.True(m_encoder.GetProperty("mute", ref value));
            Assert.Equal(0, value);
            Assert.True(m_encoder.SetProperty("useClipSDK", 0));
            Assert.True(m_encoder.GetProperty("useClipSDK", ref value));
            Assert.Equal(0, value);
            Assert.True(m_encoder.SetProperty("clipPreRollSecs", 3));
            Assert.True(m_encoder.GetProperty("clipPreRoll", ref value));
            Assert.Equal(3, value);
        }

        [Fact]
        public void RecordCreatesTheFileUntilStop()
        {
            string file = Path.Combine(m_dir, "record.avi");
            // Here fileName must equal the full path given, unlike the DVR encoder's bare name.
            m_encoder.fileTemplate = file;
            Assert.True(m_encoder.Open());

            Assert.True(m_encoder.Record());
            Assert.True(File.Exists(file));
            Assert.True(m_encoder.isFileRecording());
            Assert.Equal(file, m_encoder.fileName);

            Assert.True(m_encoder.Stop());
            // Stop with nothing recording is refused with 514.
            Assert.False(m_encoder.Stop());
            Assert.Equal(514, m_encoder.getErrorCode());
        }

        [Fact]
        public void ScheduledRecordNamesTheFileFromTheTemplate()
        {
            Assert.True(m_encoder.Open());
            // The 7 takes the place of %FILENUM% and .avi is added, giving sched7.avi;
            // guessFilename must work out the same name from the template.
            Assert.True(m_encoder.Record(Path.Combine(m_dir, "sched%FILENUM%"), 10, 7));

            string file = Path.Combine(m_dir, "sched7.avi");
            Assert.True(File.Exists(file));
            Assert.Equal(file, m_encoder.fileName);
            Assert.InRange(m_encoder.recTimecode, 0, 5);
            Assert.Equal(file, m_encoder.guessFilename(Path.Combine(m_dir, "sched%FILENUM%")));
            Assert.True(m_encoder.Stop());
        }

        [Fact]
        public void StillSavesAJpegToTheFileAskedFor()
        {
            string file = Path.Combine(m_dir, "still.jpg");
            Assert.True(m_encoder.Open());

            Assert.True(m_encoder.Still(file));
            using (Image image = Image.FromFile(file))
                Assert.Equal(ImageFormat.Jpeg, image.RawFormat);
            Assert.Equal(file, m_encoder.stillName);
            Assert.Equal(1, m_encoder.stillNumber);
        }

        [Fact]
        public void StillSaveThatCannotWriteReturnsFalse()
        {
            Assert.True(m_encoder.Open());
            // StillSave before any still was taken fails with 5, and so does Still into a path
            // whose directory is a regular file.
            Assert.False(m_encoder.StillSave(Path.Combine(m_dir, "ungrabbed.jpg")));
            Assert.Equal(5, m_encoder.getErrorCode());

            File.WriteAllText(Path.Combine(m_dir, "file"), "");
            Assert.False(m_encoder.Still(Path.Combine(m_dir, "file", "still.jpg")));
            Assert.Equal(5, m_encoder.getErrorCode());
        }

        /// <summary>
        /// Both values of useClipSDK must give the same clip, clip3.avi from clipNumber 3, with a
        /// running timecode.
        /// </summary>
        [Theory]
        [InlineData(1)]
        [InlineData(0)]
        public void ClipRecordsInBothClipModes(int useClipSDK)
        {
            m_encoder.SetProperty("useClipSDK", useClipSDK);
            m_encoder.clipTemplate = Path.Combine(m_dir, "clip%FILENUM%");
            m_encoder.clipNumber = 3;
            Assert.True(m_encoder.Open());
            Assert.True(m_encoder.ClipOpen());

            Assert.True(m_encoder.ClipRecord());
            string file = Path.Combine(m_dir, "clip3.avi");
            Assert.True(File.Exists(file));
            Assert.True(m_encoder.isClipRecording());
            Assert.Equal(file, m_encoder.clipName);
            Assert.InRange(m_encoder.clipRecTimecode, 0, 5);

            Assert.True(m_encoder.ClipStop());
            Assert.True(m_encoder.ClipClose());
            Assert.False(m_encoder.isClipOpen());
        }

        [Fact]
        public void CloseEndsTheClipThatSharesTheEncoder()
        {
            // With useClipSDK 1 the clip shares the encoder, so Close also closes the clip, and a
            // later ClipRecord is refused with 256.
            m_encoder.SetProperty("useClipSDK", 1);
            Assert.True(m_encoder.Open());
            Assert.True(m_encoder.ClipOpen());
            m_encoder.Close();
            Assert.False(m_encoder.isClipOpen());
            Assert.False(m_encoder.ClipRecord());
            Assert.Equal(256, m_encoder.getErrorCode());
        }

        [Fact]
        public void BlackBoxAndPauseAreUnsupported()
        {
            // Even when open, the encoder offers no black box and no pause; both calls give 4096.
            Assert.True(m_encoder.Open());
            Assert.False(m_encoder.isBlackBoxSupported());
            Assert.False(m_encoder.BlackBoxOpen());
            Assert.Equal(4096, m_encoder.getErrorCode());
            Assert.False(m_encoder.Pause());
            Assert.Equal(4096, m_encoder.getErrorCode());
        }

        [Fact]
        public void CallsBeforeOpenAnswerNotOpen()
        {
            Assert.False(m_encoder.Record());
            Assert.Equal(256, m_encoder.getErrorCode());
            Assert.False(m_encoder.Still(Path.Combine(m_dir, "still.jpg")));
            Assert.Equal(256, m_encoder.getErrorCode());
            // ClipOpen before Open leaves the message ENC NOT OPEN; the other calls give code 256.
            Assert.False(m_encoder.ClipOpen());
            Assert.Equal("ENC NOT OPEN", m_encoder.getErrorMessage());
            Assert.False(m_encoder.Stop());
            Assert.Equal(256, m_encoder.getErrorCode());
        }
    }
}
