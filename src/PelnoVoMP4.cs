using System;
using System.Linq;
using System .Text;
using System.Security;                                  // needed to get rid of the ridiculous .Net security restrictions
using System .Runtime .InteropServices;                 // DLL Import marshalling
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;

/** @file
 * @brief This is the netZoneMinder encoder encapsulation for AxxonNext(previoulsy mediaCapture's MP4 SDK) hardware 
 * amongst other things.
 *
 * This file includes the PelnoVoMP4 class, which is a wrapper for the .dll provided by the AxxonNext(previoulsy 
 * mediaCapture's MP4 SDK) for control of their hardware.
 */

/** @brief The netZoneMinder main namespace
 */
namespace PelnoVo
{
    /** @brief This class controls AxxonNext(previoulsy mediaCapture's MP4 SDK) encoders.
     *
     * This class handles encoders from AxxonNext(previoulsy mediaCapture)
     */
    internal class PelnoVoMP4 : PelnoVoEncoder
    {
        [DllImport ("mp4sdk.dll")] [SuppressUnmanagedCodeSecurity]
        static extern string mp4api_version ();
        [DllImport ("mp4sdk.dll")] [SuppressUnmanagedCodeSecurity]
        static extern int mp4api_init ();
        [DllImport ("mp4sdk.dll")] [SuppressUnmanagedCodeSecurity]
        static extern int mp4api_shutdown (int apiHandle);
        [DllImport ("mp4sdk.dll")] [SuppressUnmanagedCodeSecurity]
        static extern int mp4api_error_GetLastCode (int apiHandle);
        [DllImport ("mp4sdk.dll")] [SuppressUnmanagedCodeSecurity]
        static extern string mp4api_error_GetLastMessage (int apiHandle);
        [DllImport ("mp4sdk.dll")] [SuppressUnmanagedCodeSecurity]
        static extern int mp4api_SetCallback(int apiHandle, int CallbackWindowHandle, int CallbackMessageID);        

        [DllImport ("mp4sdk.dll")] [SuppressUnmanagedCodeSecurity]
        static extern int mp4api_encoder_open(int apiHandle,
                                              String EncoderHostIP,
                                              String EncoderUID, String EncoderPWD, int PreviewWHnd,
                                              int CallbackWindowHandle,
                                              int CallbackMessageID);
        [DllImport ("mp4sdk.dll")] [SuppressUnmanagedCodeSecurity]
        static extern int mp4api_encoder_openEx2(int apiHandle,
                                              String EncoderHostIP,
                                              String EncoderMulticastIP,
                                              String EncoderUID, String EncoderPWD,
                                              int EncCmdPort, int EncAuthPort, int EncVideoPort, int EncAudioPort,
                                              int PreviewWHnd,
                                              int CallbackWindowHandle,
                                              int CallbackMessageID);
        [DllImport ("mp4sdk.dll")] [SuppressUnmanagedCodeSecurity]
        static extern int mp4api_encoder_asyncopen(int apiHandle,
                                              String EncoderHostIP,
                                              String EncoderUID, String EncoderPWD, int PreviewWHnd,
                                              int CallbackWindowHandle,
                                              int CallbackMessageID);
        [DllImport ("mp4sdk.dll")] [SuppressUnmanagedCodeSecurity]
        static extern string mp4api_encoder_version(int EncoderHandle);

        /// <summary>
        /// Passed by ref to GetConfig/SetConfig, so the field order and the ten 32-bit ints must
        /// match the SDK's structure layout.
        /// </summary>
        public struct mp4enc_config_t
        {
            int dwBrightness;
            int dwContrast;
            int dwSaturation;
            int dwHue;
            int dwGeometry;
            int dwGeometry_x;
            int dwGeometry_y;
            int dwFrameRate;
            int dwBitRate;
            int dwVideoStandard;
        };

        [DllImport("mp4sdk.dll")] [SuppressUnmanagedCodeSecurity]
        static extern int mp4api_encoder_GetConfig(int EncoderHandle, ref mp4enc_config_t EncConfig);
        [DllImport ("mp4sdk.dll")] [SuppressUnmanagedCodeSecurity]
        static extern int mp4api_encoder_GetFileInfo(int EncoderHandle, StringBuilder pFileName, ref int FileStartTime);
        [DllImport ("mp4sdk.dll")] [SuppressUnmanagedCodeSecurity]
        static extern int mp4api_encoder_templateEval(int EncoderHandle, string pTemplate, StringBuilder pFileName);
        [DllImport ("mp4sdk.dll")] [SuppressUnmanagedCodeSecurity]
        static extern int mp4api_templateEval(string pTemplate, string pFileExtension, int fileNumber, StringBuilder pFileName);
        [DllImport ("mp4sdk.dll")] [SuppressUnmanagedCodeSecurity]
        static extern int mp4api_encoder_SetConfig(int EncoderHandle, ref mp4enc_config_t EncConfig);
        [DllImport ("mp4sdk.dll")] [SuppressUnmanagedCodeSecurity]
        static extern int mp4api_encoder_SetCallback(int EncoderHandle, int CallbackWindowHandle, int CallbackMessageID);
        [DllImport ("mp4sdk.dll")] [SuppressUnmanagedCodeSecurity]
        static extern int mp4api_encoder_SetSynchronise(int EncoderHandle, int bUseFileSynchronisation);
        [DllImport ("mp4sdk.dll")] [SuppressUnmanagedCodeSecurity]
        static extern int mp4api_encoder_close(int EncoderHandle);

        [DllImport("mp4sdk.dll")] [SuppressUnmanagedCodeSecurity]
        static extern int mp4api_preview_SetWindow(int EncoderHandle, int PreviewWindowHandle);
        [DllImport("mp4sdk.dll")] [SuppressUnmanagedCodeSecurity]
        static extern int mp4api_preview_ReSize(int EncoderHandle);
        [DllImport("mp4sdk.dll")] [SuppressUnmanagedCodeSecurity]
        static extern int mp4api_preview_Stretch(int EncoderHandle, int bStretch);
        [DllImport("mp4sdk.dll")] [SuppressUnmanagedCodeSecurity]
        static extern int mp4api_preview_Play(int EncoderHandle);
        [DllImport("mp4sdk.dll")] [SuppressUnmanagedCodeSecurity]
        static extern int mp4api_preview_PlaySpeed(int EncoderHandle, double rSpeed);
        [DllImport("mp4sdk.dll")] [SuppressUnmanagedCodeSecurity]
        static extern int mp4api_preview_FullScreen(int EncoderHandle, int bFullScreen);
        [DllImport("mp4sdk.dll")] [SuppressUnmanagedCodeSecurity]
        static extern int mp4api_preview_PlayForward(int EncoderHandle);
        [DllImport("mp4sdk.dll")] [SuppressUnmanagedCodeSecurity]
        static extern int mp4api_preview_PlayReverse(int EncoderHandle);
        [DllImport("mp4sdk.dll")] [SuppressUnmanagedCodeSecurity]
        static extern int mp4api_preview_Pause(int EncoderHandle);
        [DllImport("mp4sdk.dll")] [SuppressUnmanagedCodeSecurity]
        static extern int mp4api_preview_FrameForward(int EncoderHandle);
        [DllImport("mp4sdk.dll")] [SuppressUnmanagedCodeSecurity]
        static extern int mp4api_preview_FrameBackward(int EncoderHandle);
        [DllImport("mp4sdk.dll")] [SuppressUnmanagedCodeSecurity]
        static extern int mp4api_preview_Stop(int EncoderHandle);

        [DllImport("mp4sdk.dll")] [SuppressUnmanagedCodeSecurity]
        static extern int mp4api_preview_GetVolume(int EncoderHandle);
        [DllImport("mp4sdk.dll")] [SuppressUnmanagedCodeSecurity]
        static extern int mp4api_preview_Mute(int EncoderHandle, int bMute);
        [DllImport("mp4sdk.dll")] [SuppressUnmanagedCodeSecurity]
        static extern int mp4api_preview_SetVolume(int EncoderHandle, int NewVolume);

        [DllImport("mp4sdk.dll")] [SuppressUnmanagedCodeSecurity]
        static extern int mp4api_preview_DecodeIFrameOnly(int EncoderHandle, int bIFrameOnly);

        [DllImport("mp4sdk.dll")] [SuppressUnmanagedCodeSecurity]
        static extern int mp4api_image_GrabStill(int EncoderHandle, int bWait);
        [DllImport("mp4sdk.dll")] [SuppressUnmanagedCodeSecurity]
        static extern int mp4api_image_IsStillValid(int EncoderHandle);
        [DllImport ("mp4sdk.dll")] [SuppressUnmanagedCodeSecurity]
        static extern int mp4api_image_GetStillInfo(int EncoderHandle, ref int TimeStamp, ref int iWidth, ref int iHeight, ref int iDepth);
        [DllImport ("mp4sdk.dll")] [SuppressUnmanagedCodeSecurity]
        static extern int mp4api_image_SaveStill(int EncoderHandle, string fileName);

        [DllImport("mp4sdk.dll")] [SuppressUnmanagedCodeSecurity]
        static extern int mp4api_record_SetFileType(int EncoderHandle, int bAVI);
        [DllImport("mp4sdk.dll")] [SuppressUnmanagedCodeSecurity]
        static extern int mp4api_record_Start(int EncoderHandle, string filename, int userFileID);
        [DllImport("mp4sdk.dll")] [SuppressUnmanagedCodeSecurity]
        static extern int mp4api_record_Stop(int EncoderHandle);
        [DllImport("mp4sdk.dll")] [SuppressUnmanagedCodeSecurity]
        static extern int mp4api_record_ScheduleStart(int EncoderHandle, string fileTemplate, int duration, int initialFileNumber, int nFiles);
        [DllImport("mp4sdk.dll")] [SuppressUnmanagedCodeSecurity]
        static extern int mp4api_record_ScheduleStop(int EncoderHandle);

        [DllImport("mp4sdk.dll")] [SuppressUnmanagedCodeSecurity]
        static extern int mp4api_clip_Start(int EncoderHandle, string filename, int clipFIleNumber, int clipMaxDuration, int clipPreRoll);
        [DllImport("mp4sdk.dll")] [SuppressUnmanagedCodeSecurity]
        static extern int mp4api_clip_Stop(int EncoderHandle);
        [DllImport("mp4sdk.dll")] [SuppressUnmanagedCodeSecurity]
        static extern int mp4api_clip_GetFileInfo(int EncoderHandle, StringBuilder pFileName, ref int FileStartTime,
                                                  ref int FileDuration, ref int FileId, ref int PreRollGops, ref int MaxDurationSecs);
        /// <summary>
        /// With the default true, clip recording shares the main connection instead of opening a
        /// second one.
        /// </summary>
        private bool            ib_useClipSDK               = true; ///< if true use Axxon's clip SDK instead of built in clipping
        /// <summary>
        /// Only the local record of the mute state. It is sent to the encoder only through
        /// SetProperty("mute").
        /// </summary>
        private int             ii_mute                     = 1; ///< keeps track of the mute state of the encoder

        /** @brief Default constructor of the PelnoVoMP4 class.
         *
         * This constructor Instantiates a PelnoVoMP4 class.
         * @param appHandle is the window handle to the middleware application
         * @param msgID is the Windows message used by the encoder for call backs
         * @param clipMsg is the Windows message used by the clip encoder for call backs
         * @param blackboxMsg is the Windows message used by the countdown encoder for call backs
         *
         * Note that this class should never be directly initialised, it should always be driven via the PelnoVoManager class
         */
        public PelnoVoMP4(int appHandle, int msgID, int clipMsgID, int blackboxMsgID):
        base(appHandle, msgID, clipMsgID, blackboxMsgID)
        {
            // Calls into mp4sdk.dll at construction, so the DLL must be loadable before any
            // instance is created.
            m_version           = "PelnoVoMP4,"+mp4api_version();
            m_type              = "PelnoVoMP4";
            m_encoderIP         = "203.0.113.10";
            m_encoderCmd        = 80;
            m_encoderUser       = "Admin";
            m_encoderPwd        = "123456";
            m_mediaType         = "avi";
            m_mediaCodec        = "MP4";
        }

        /// <summary>
        /// Runs on the finalizer thread. It does nothing if Shutdown() already cleared m_hSdk. The
        /// encoder handle is closed before the SDK that issued it is shut down.
        /// </summary>
        ~PelnoVoMP4()
        {
            if (m_hSdk != 0)
            {
                if (m_encoderHandle != 0)
                {
                    mp4api_encoder_close (m_encoderHandle);
                    m_encoderHandle = 0;
                }
                mp4api_shutdown (m_hSdk);
                m_hSdk = 0;
            }
        }
        /** @brief Provides the Axxon MP$ SDK version string.
         *
         * No additional input to the function
         * @return The version id as a string
         */
        public override string Version
        {
            get
            {
                return mp4api_version();
            }
        }
        /** Shutdown the Axxon MP4 SDK interface
         *
         * Closes the MP4 SDK, clears up resources.
         */
        public override void Shutdown()
        {
            // Same order as the finalizer: close the encoder handle, then shut down the SDK.
            // Zeroing m_hSdk makes a later Open() call mp4api_init again and keeps the finalizer
            // from repeating the shutdown.
            if (m_hSdk != 0)
            {
                if (m_encoderHandle != 0)
                {
                    mp4api_encoder_close (m_encoderHandle);
                    m_encoderHandle = 0;
                }
                mp4api_shutdown (m_hSdk);
                m_hSdk = 0;
                m_status = "OFFLINE";
            }
        }
        /// <summary>
        /// Splits the SDK version string into major, build and rev parts. For "1.1.17-3": major is
        /// "1.1" (parsed as 1.1), build is "17" and rev is "3". Any other part name returns the
        /// major value. A part that does not parse as a number returns 0.0.
        /// </summary>
        private double VersionAsFloat(string a_VersionPart)
        {
            int idx_start;
            int idx_end;
            double result;

            string revStr;
            string buildStr;
            string majorStr;

            string temp = Version;
            // The search starts at index 2, so the dot after a one-digit major is skipped and
            // majorStr keeps "major.minor". The string must hold that second '.' and a later '-'.
            // The substrings are cut before the try block, so only conversion failures become 0.0.
            idx_start = temp.IndexOf('.', 2);
            idx_end = temp.IndexOf('-', 0);
            majorStr = temp.Substring(0, idx_start);

            revStr = temp.Substring(idx_end+1, temp.Length-idx_end-1);
            buildStr = temp.Substring(idx_start+1, idx_end-idx_start-1);
            try
            {
                switch (a_VersionPart)
                {
                    case "rev":
                        result = Convert.ToDouble(revStr);
                        break;
                    case "build":
                        result = Convert.ToDouble(buildStr);
                        break;
                    default:
                        result = Convert.ToDouble(majorStr);
                        break;
                }
            }
            catch
            {
                result = 0.0;
            }

            return result;
        }
        /** @brief Provides a write only interface to set the preview window handle
         */
        public override int previewHwnd
        {
            set
            {
                // The handle is stored even while closed, because Open() passes m_w1Hnd as the
                // preview window. A zero handle pauses the preview rather than detaching it.
                m_w1Hnd = value;
                if (m_encoderHandle != 0)
                {
                    if (m_w1Hnd == 0)
                        mp4api_preview_Pause (m_encoderHandle);
                    else
                    {
                        mp4api_preview_SetWindow (m_encoderHandle, m_w1Hnd);
                        mp4api_preview_Play (m_encoderHandle);
                    }
                }
            }
        }
        /** @brief A string of the current recorded filename.
         * @return A string representing the current recorded filename.
         */
        public override string fileName 
        { 
            get 
            { 
                long q_fileTime;
                StringBuilder q_nameBuffer;

                // File time is in 100 ns ticks. Dividing by c_FileTimeMultipler means the SDK is
                // asked at most once per unit. Reads within the same unit return the cached name.
                // fileName and recTimecode share m_recLastQueryTime, so either one's query
                // satisfies both.
                q_fileTime          = (DateTime.Now.ToFileTime()/c_FileTimeMultipler);
                if (q_fileTime > m_recLastQueryTime)
                {
                    q_nameBuffer        = new StringBuilder (256);
                    m_recLastQueryTime  = q_fileTime;
                    mp4api_encoder_GetFileInfo(m_encoderHandle, q_nameBuffer, ref m_fileStartTime);
                    m_fileName          = q_nameBuffer.ToString();
                }
                return m_fileName; 
            } 
        }
        /** @brief
         * Forecasts the filename that will be created from the template string
         * @param asFileTemplate The filename template, strftime() standard
         * @return A char string of the filename that would result from this template
         *
         * Uses the Axxon MP4 SDK for this
         */
        public override string guessFilename(string asFileTemplate)
        {
            StringBuilder q_nameBuffer;

            q_nameBuffer = new StringBuilder (256);
            // The buffer holds 256 characters, and the result depends on the open encoder handle.
            mp4api_encoder_templateEval(m_encoderHandle, asFileTemplate, q_nameBuffer);
            return q_nameBuffer.ToString();
        }
        /** @brief The timecode counter for the current filename
         *
         * Is the number of seconds since the recording was started
         * @return Number of seconds since recording started.
         *
         * This may be larger than the duration because of pre-roll.
         */
        public override double recTimecode
        {
            get
            {
                long               q_fileTime;
                StringBuilder       q_nameBuffer;

                DateTime            q_now;

                q_now               = System.DateTime.Now;
                q_fileTime          = (q_now.ToFileTime()/c_FileTimeMultipler);
                if (q_fileTime > m_recLastQueryTime)
                {
                    q_nameBuffer        = new StringBuilder (256);
                    m_recLastQueryTime  = q_fileTime;
                    mp4api_encoder_GetFileInfo(m_encoderHandle, q_nameBuffer, ref m_fileStartTime);
                    m_fileName          = q_nameBuffer.ToString();
                }
                // The SDK start time and the current UTC file time must be in the same unit and
                // epoch. The current time is shifted by c_UnixTimeOffset and scaled by
                // c_FileTimeMultipler before the subtraction. The timecode is recomputed on every
                // read, even when the file info is cached.
                m_Timecode          = ((Double)(DateTime.Now.ToFileTimeUtc()- c_UnixTimeOffset)) / c_FileTimeMultipler - m_fileStartTime;
                return m_Timecode;
            }
        }
        /** @brief A string of the current recorded clip filename.
         * @return A string representing the current recorded clip filename.
         */
        public override string clipName
        {
            get
            {
                StringBuilder   q_clipNameBuffer;
                int             q_discard;

                if (!ib_useClipSDK)
                {
                    q_discard               = 0;
                    q_clipNameBuffer        = new StringBuilder (256);
                    // In the second-connection mode, only the name is refreshed here.
                    // m_clipTimecode is left unchanged.
                    mp4api_encoder_GetFileInfo(m_clipEncoderHandle, q_clipNameBuffer, ref q_discard);
                    m_clipName              = q_clipNameBuffer.ToString();
                    return m_clipName;
                }
                q_discard               = 0;
                q_clipNameBuffer        = new StringBuilder(512);

                // All four outputs after the start time write into the same discarded variable.
                // Only the name and m_clipStartTime are kept.
                mp4api_clip_GetFileInfo(m_clipEncoderHandle, q_clipNameBuffer, ref m_clipStartTime, ref q_discard, ref q_discard, ref q_discard, ref q_discard);
                // Reading the clip name in clip SDK mode also refreshes m_clipTimecode as a side
                // effect.
                m_clipTimecode          = (System.DateTime.Now.ToFileTimeUtc() - c_UnixTimeOffset) / (double)c_FileTimeMultipler - m_clipStartTime;
                m_clipName              = q_clipNameBuffer.ToString();
                return m_clipName;
            }
        }
        /** @brief The number of seconds from the start of the clip
         * @return Number of seconds since recording started.
         *
         * This may be larger than the duration because of pre-roll.
         */
        public override double clipRecTimecode
        {
            get
            {
                StringBuilder   q_clipNameBuffer;
                int             q_discard;

                if (!ib_useClipSDK)
                {
                    q_clipNameBuffer        = new StringBuilder (256);
                    mp4api_encoder_GetFileInfo(m_clipEncoderHandle, q_clipNameBuffer, ref m_clipStartTime);
                    m_clipTimecode          = (System.DateTime.Now.ToFileTimeUtc() - c_UnixTimeOffset) / (double)c_FileTimeMultipler - m_clipStartTime;
                    m_clipName              = q_clipNameBuffer.ToString();
                    return m_clipTimecode;
                }
                q_discard = 0;
                q_clipNameBuffer        = new StringBuilder (512);
                mp4api_clip_GetFileInfo(m_clipEncoderHandle, q_clipNameBuffer, ref m_clipStartTime, ref q_discard, ref q_discard, ref q_discard, ref q_discard);
                m_clipTimecode          = (System.DateTime.Now.ToFileTimeUtc() - c_UnixTimeOffset) / (double)c_FileTimeMultipler - m_clipStartTime;
                m_clipName              = q_clipNameBuffer.ToString();
                return m_clipTimecode;
            }
        }
        // Initialisation
        /** @brief Open the SDK to the encoder 
         *
         * Initialises the Axxon drivers.
         * @return true if the encoder is connected successfully, false otherwise
         */
        public override bool Open()
        {
            // The SDK handle is reused across Open/Close cycles. If init returns 0, the
            // "INITIALISED" status is overwritten with "INIT ERR" below.
            if (m_hSdk == 0)
            {
                m_hSdk = mp4api_init();
                m_status = "INITIALISED";
            }
            if (m_hSdk != 0)
            {
                // Versions after 1.1 build 16 use openEx2, which takes explicit ports. The encoder
                // IP is passed for both host and multicast address. Each VersionAsFloat call reads
                // the version from the SDK again.
                if ((VersionAsFloat("major") > 1.1) || ((VersionAsFloat("major")==1.1) && (VersionAsFloat("build") > 16)))
                    m_encoderHandle	= mp4api_encoder_openEx2 (m_hSdk, m_encoderIP, m_encoderIP, 
                                                              m_encoderUser, m_encoderPwd, 
                                                              m_encoderCmd, m_encoderRtspCmd, m_encoderVideo, m_encoderAudio,
                                                              m_w1Hnd, 
                                                              m_appHandle, 
                                                              m_callbackMsgID);
                else
                    m_encoderHandle	= mp4api_encoder_open (m_hSdk, m_encoderIP,
                                                           m_encoderUser, m_encoderPwd, 
                                                           m_w1Hnd, 
                                                           m_appHandle, 
                                                           m_callbackMsgID);
                if (m_encoderHandle != 0)
                {
                    m_status = "CONNECTED";
                    m_errMessage =  "OK";
                    m_errCode = 0;
                    return true;
                }
                else
                {
                    // Every failed open is reported as "ENCODER BUSY". The SDK's last error
                    // message and code carry the real reason.
                    m_status =  "ENCODER BUSY";
                    m_errMessage = mp4api_error_GetLastMessage (m_hSdk);
                    m_errCode = mp4api_error_GetLastCode(m_hSdk);
                    return false;
                }
            }
            m_errMessage    = "Encoder Init Failed";
            m_errCode       = PelnoVoEncoderErrorCode.E_INITFAILED;
            m_status        = "INIT ERR";
            return false;

        }
        /** @brief Close the encoder
         *
         * Restore video window to default size
         */
        public override void Close()
        {
            // Only the encoder connection is closed. The SDK stays initialised so Open() can
            // reconnect without mp4api_init.
            if ((m_hSdk != 0) && (m_encoderHandle != 0))
            {
                mp4api_encoder_close (m_encoderHandle);
                if (m_clipEncoderHandle == m_encoderHandle)
                    m_clipEncoderHandle = 0;    // the clip SDK's clips ran on the handle just closed
                m_encoderHandle = 0;
                ib_isFileRecording = false;
                m_status = "CLOSED";
                m_errMessage = "OK";
                m_errCode = 0;
            }
            else
            {
                m_errMessage = "OK";
                m_errCode = 0;
            }
        }
        // Main functions
        /** @brief Start an unscheduled recording (that is, record until Stop is called).
         * @return true if the recording is started successfully, false otherwise.
         *
         * Will use the filename string that was previously provided
         */
        public override bool Record()
        {
            if (m_encoderHandle != 0)
            {
                m_bScheduleRecord = false;
                mp4api_record_SetFileType(m_encoderHandle, 1); // 1 for AVI, 0 for WMV==ASF ( deprecated as of v1.1.16, either way is written as an AVI... )
                // Only a return of exactly 1 counts as success. Any other value leaves
                // ib_isFileRecording unchanged.
                if (mp4api_record_Start(m_encoderHandle, m_fileTemplate, m_fileNumber) == 1)
                {
                    // This is the template, not the evaluated name. The fileName getter replaces
                    // it from the SDK on its next uncached read.
                    m_fileName = m_fileTemplate;
                    ib_isFileRecording = true;
                    m_errMessage = "OK";
                    m_errCode = 0;
                    return true;
                }
                else
                {
                    m_errMessage = "Record Failed";
                    m_errCode = PelnoVoEncoderErrorCode.E_RECORD_FAILED;
                    return false;
                }
            }
            else
            {
                m_errMessage = "Not Open";
                m_errCode = PelnoVoEncoderErrorCode.E_NOTOPEN;
                return false;
            }
        }
        /** @brief Start a scheduled recording with a parameterised duration.
         *
         * Stops after the specified time
         * @param fileTemplate A strftime standard filename string
         * @param durationSeconds Number of seconds or recording required
         * @param fileNumber Increment this number per sequential file, but only ina scheduled recording package (not with ZoneMinder)
         * @return true if the recording is started successfully, false otherwise.
         */
        public override bool Record(string fileTemplate, int durationSeconds, int fileNumber)
        {
            if (m_encoderHandle != 0)
            {
                // The template and number are stored so later Record() and Record(int) calls reuse
                // them.
                m_fileNumber = fileNumber;
                m_fileTemplate = fileTemplate;
                m_bScheduleRecord = true;
                mp4api_record_SetFileType(m_encoderHandle, 1); // 1 for AVI, 0 for WMV==ASF ( deprecated as of v1.1.16, either way is written as an AVI... )
                if (mp4api_record_ScheduleStart(m_encoderHandle, m_fileTemplate, durationSeconds, m_fileNumber, 0) == 1)
                {
                    m_fileName = m_fileTemplate;
                    ib_isFileRecording = true;
                    m_errMessage = "OK";
                    m_errCode = 0;
                    return true;
                }
                else
                {
                    m_errMessage = "Record Failed";
                    m_errCode = PelnoVoEncoderErrorCode.E_RECORD_FAILED;
                    return false;
                }
            }
            else
            {
                m_errMessage = "Not Open";
                m_errCode = PelnoVoEncoderErrorCode.E_NOTOPEN;
                return false;
            }
        }
        /** @brief Start a scheduled recording with a parameterised duration.
         *
         * Stops after the specified time
         * @param durationSeconds Number of seconds or recording required
         * @return true if the recording is started successfully, false otherwise.
         */
        public override bool Record(int durationSeconds)
        {
            // Uses the template and file number stored by an earlier Record(string, int, int) or
            // set elsewhere.
            if (m_encoderHandle != 0)
            {
                m_bScheduleRecord = true;
                mp4api_record_SetFileType(m_encoderHandle, 1); // 1 for AVI, 0 for WMV==ASF ( deprecated as of v1.1.16, either way is written as an AVI... )
                if (mp4api_record_ScheduleStart(m_encoderHandle, m_fileTemplate, durationSeconds, m_fileNumber, 0) == 1)
                {
                    m_fileName = m_fileTemplate;
                    ib_isFileRecording = true;
                    m_errMessage = "OK";
                    m_errCode = 0;
                    return true;
                }
                else
                {
                    m_errMessage = "Record Failed";
                    m_errCode = PelnoVoEncoderErrorCode.E_RECORD_FAILED;
                    return false;
                }
            }
            else
            {
                m_errMessage = "Not Open";
                m_errCode = PelnoVoEncoderErrorCode.E_NOTOPEN;
                return false;
            }

        }
        /** @brief Pause the recording (not implemented).
         *
         * Always returns FALSE.
         * @return false to show it is unsupported
         */
        public override bool Pause()
        {
            // Leaves any running recording untouched and only reports that pausing is unsupported.
            m_errMessage    = "Not Supported";
            m_errCode       = PelnoVoEncoderErrorCode.E_UNSUPPORTED;
            return false;
        }
        /** @brief Stop an ongoing recording, whether the start was scheduled, or unscheduled.
         * @return true if the stop is successfull, false otherwise.
         */
        public override bool Stop()
        {
            if (m_encoderHandle != 0)
            {
                // The stop call must match how the recording began: ScheduleStart needs
                // ScheduleStop, Start needs Stop. The SDK's return value is not checked, so this
                // reports success once the flag is cleared.
                if (ib_isFileRecording)
                {
                    if (m_bScheduleRecord)
                        mp4api_record_ScheduleStop(m_encoderHandle);
                    else
                        mp4api_record_Stop(m_encoderHandle);
                    ib_isFileRecording = false;
                    m_errMessage = "OK";
                    m_errCode =  0;
                    return true;
                }
                else
                {
                    m_errMessage = "Not Recording";
                    m_errCode = PelnoVoEncoderErrorCode.E_NOTRECORDING;
                    return false;
                }
            }
            else
            {
                m_errMessage = "Not Open";
                m_errCode = PelnoVoEncoderErrorCode.E_NOTOPEN;
                return false;
            }
        }
        /** @brief Tells the encoder to capture an image and save to file.
         *
         * Performs a request and then safe, then waits until valid.
         * @param a_filename Is the file to save to the encoder's internal image grabber
         * @return Returns true if successfull, false otehrwise
         */
        public override bool Still(string a_filename)
        {
            if (m_encoderHandle != 0)
            {
                StillRequest(a_filename);
                int q_waited = 0;
                // The grab was requested without waiting (bWait 0), so this loop does the waiting.
                // The counter grows before each sleep, so the 76th check fails at 3040. That is
                // after 75 sleeps of 40 ms, or 3000 ms.
                while (mp4api_image_IsStillValid (m_encoderHandle) == 0) // busy wait until the task is finished, for 3 seconds at most
                {
                    if ((q_waited += 40) > 3000)
                    {
                        m_errMessage    = "Still Failed";
                        m_errCode       = 5;
                        return false;
                    }
                    System.Threading.Thread.Sleep(40);
                }
                m_errMessage        = "OK";
                m_errCode           = 0;
                return StillSave(a_filename);
            }
            else
            {
                m_errMessage 		= "Not Open";
                m_errCode 			= 256;
                return false;
            }
        }
        /** @brief Tells the encoder to capture an image and store it in it's built in c-style java pointer (for some reason).
         *
         * No additional parameters required
         * @param a_filename Is the filename to save .jpeg to.
         * @Return Returns true if successful, false otherwise
         */
        public override bool StillRequest(string a_filename)
        {
            // The name is recorded before the open check, so it is updated even when the request
            // fails.
            m_stillName = a_filename;
            if (m_encoderHandle != 0)
            {
                mp4api_image_GrabStill(m_encoderHandle, 0);
                m_errMessage = "OK";
                m_errCode = 0;
                return true;
            }
            else
            {
                m_errMessage =  "Not Open";
                m_errCode = PelnoVoEncoderErrorCode.E_NOTOPEN;
                return false;
            }
        }
        /** @brief Saves the previously retrieved still to a file and transforms it to .jpeg format for storage.
         *
         * Note that it is saved then deleted, a workaround for an API limitation
         * @param a_filename Is the filename to save .jpeg to.
         * @Return Returns true if successful, false otherwise
         */
        public override bool StillSave(string a_filename)
        {
            Image                   q_fullsize;
            string                  q_tmpFilename;
            
            if (m_encoderHandle != 0)
            {
                string temp = PelnoVoTools.dirname(a_filename);
                // Errors creating the directory are swallowed. A missing directory then shows up
                // as a failed SaveStill or Save.
                if (!(Directory.Exists (temp)))
                {
                    try
                    {
                        System.IO.Directory.CreateDirectory (PelnoVoTools.dirname(a_filename));
                    }
                    catch {}
                }
                // If dirname throws, the temporary bitmap goes to the working directory. Every
                // still saved into one directory uses this same name, so stills into the same
                // directory must not overlap.
                q_tmpFilename = ".tmp.bmp";
                try
                {
                    q_tmpFilename = PelnoVoTools.dirname(a_filename)+"\\.tmp.bmp";
                }
                catch {}
                if (mp4api_image_SaveStill(m_encoderHandle, q_tmpFilename) != 1)
                {
                    m_errMessage    = "Still Failed";
                    m_errCode       = 5;
                    return false;
                }
                // Image.FromFile keeps the bitmap file open until Dispose. The finally block must
                // run before the File.Delete below, or the delete cannot remove it.
                q_fullsize = Image.FromFile(q_tmpFilename);
                try
                {
                    q_fullsize.Save(a_filename, ImageFormat.Jpeg);
                }
                catch (Exception)
                {
                    m_errMessage    = "Still Failed";
                    m_errCode       = 5;
                    return false;
                }
                finally
                {
                    q_fullsize.Dispose();
                }
                q_fullsize = null;
                m_stillName = a_filename;
                m_stillNumber++;
                // Stored in the same unit and epoch as the recording timecodes: UTC file time
                // shifted by c_UnixTimeOffset and scaled by c_FileTimeMultipler.
                m_stillLastQueryTime =  (long)((DateTime.UtcNow.ToFileTimeUtc() - c_UnixTimeOffset)/((double)(c_FileTimeMultipler)));

                try								// delete the bitmap.
                {
                    File.Delete(q_tmpFilename);
                }
                catch (Exception)
                {
                }
                m_errMessage = "OK";
                m_errCode =  0;
                return true;
            }
            else
            {
                m_errMessage = "Not Open";
                m_errCode = PelnoVoEncoderErrorCode.E_NOTOPEN;
                return false;
            }
        }
        // clip recording functions
        /** @brief Open a second connection for clip recording.
         *
         * A duplicate connection to the encoder is opened using the same class logic as Open(), but using a second file handle to the
         * SDK located in m_clipEncoderHandle.
         * @return Returns true if this copy of the encoder is opened for clip recordings, false otherwise
         */
        public override bool ClipOpen()
        {
            if (m_hSdk == 0)
            {
                m_hSdk = mp4api_init();
            }
            if (m_hSdk != 0)
            {
                if (!(ib_useClipSDK))
                {   // workaround to mixed clip and duration reocrd problem with MediaCapture SDK
                    // A second, independent connection with no preview window (0). Its callbacks
                    // use the clip message id, so they can be told apart from the main encoder's.
                    m_clipEncoderHandle = mp4api_encoder_open (m_hSdk, m_encoderIP,
                        m_encoderUser, m_encoderPwd,
                        0,
                        // mp4api_encoder_open does not provide for running a separate clipping encoder
                        // but Axxon pretend it does in the docs, so have to do the clipping in NET code
                        m_appHandle,
                        m_clipCallbackMsgID);
                    if (m_clipEncoderHandle != 0)
                    {
                        m_errMessage = "OK";
                        m_errCode = 0;
                        return true;
                    }
                    else
                    {
                        m_errMessage = mp4api_error_GetLastMessage (m_hSdk);
                        m_errCode = mp4api_error_GetLastCode(m_hSdk);
                        return false;
                    }
                }
                else
                {
                    if (m_encoderHandle == 0)
                    {
                        m_errMessage = "ENC NOT OPEN";
                        m_errCode = PelnoVoEncoderErrorCode.E_NOTOPEN;
                        return false;
                    }
                    // In clip SDK mode no second connection is opened. The clip handle is the main
                    // encoder handle, so Open() must succeed first, and Close() clears this handle
                    // together with the main one.
                    m_clipEncoderHandle = m_encoderHandle;
                    m_errMessage = "OK";
                    m_errCode = 0;
                    return true;
                }
            }
            m_errMessage = "Encoder Init Failed";
            m_errCode = PelnoVoEncoderErrorCode.E_NOTOPEN;
            return false;
        }
        /** @brief Closes the second encoder connection for clip recordings.
         * @return Returns true if the encoder is closed sucessfully, false otherwise.
         */
        public override bool ClipClose()
        {
            if (!(ib_useClipSDK))
            {
                if ((m_hSdk != 0) && (m_clipEncoderHandle != 0))
                {
                    mp4api_encoder_close (m_clipEncoderHandle); // only closes the second handle to the encoder, not the main one.
                    m_clipEncoderHandle = 0;
                    ib_isClipRecording = false;
                    m_errCode = 0;
                    m_errMessage = "OK";
                    return true;
                }
                else
                {
                    m_errCode = PelnoVoEncoderErrorCode.E_NOTOPEN;
                    m_errMessage = "Not Open";
                    return false;
                }
            }
            else
            {
                if ((m_hSdk != 0) && (m_clipEncoderHandle != 0))
                {
                    // Only the alias is cleared here. The handle belongs to the main connection,
                    // which Close() ends.
                    m_clipEncoderHandle = 0;
                    ib_isClipRecording = false;
                    m_errCode = 0;
                    m_errMessage = "OK";
                    return true;
                }
                else
                {
                    m_errCode = PelnoVoEncoderErrorCode.E_NOTOPEN;
                    m_errMessage = "Not Open";
                    return false;
                }
            }
        }
        /** @brief Start a recording to the file queue m_clipTemplate and internal array counter m_clipNumber.
         *
         * Performs a clip of up to two hours which can be terminated earlier with ClipStop().
         * @return Returns true if successful, false otherwise.
         */
        public override bool ClipRecord()
        {
            // 7200 seconds is two hours. ClipStop can end the clip earlier.
            return ClipRecord(m_clipTemplate, 7200, m_clipNumber);
        }
        /** @brief Perform a timed clip recording.
         *
         * Uses the duration part to stop the recording automatically when time is up, uses the file queue
         * m_clipTemplate and internal array counter m_clipNumber.
         * @param durationSeconds Duration of the clip to be recorded
         * @return Returns true if successful, false otherwise.
         */
        public override bool ClipRecord(int durationSeconds)
        {
            return ClipRecord(m_clipTemplate, durationSeconds, m_clipNumber);
        }
        /** @brief Performs a parameterised clip recording
         *
         * Allows for by passing the filearray object for the filename, and giving an incremental index. Usually this function is provided for
         * compatibility with objects that manage their own strftime() filename formats and index arrays.
         * @param fileTemplate The strftime() style filename pattern
         * @param durationSeconds The length of the clip to be recorded
         * @param fileNumber An incremental file index number counter
         * @return Returns the value of the bool result.
         */
        public override bool ClipRecord(string fileTemplate, int durationSeconds, int fileNumber)
        {
            int     q_discard;

            if (!(ib_useClipSDK))
            {
                if (m_clipEncoderHandle != 0)
                {
                    m_clipNumber = fileNumber;
                    m_clipTemplate = fileTemplate;
                    m_bClipScheduleRecord = true;
                    mp4api_record_SetFileType(m_clipEncoderHandle, 1); // 1 for AVI, 0 for WMV==ASF ( deprecated as of v1.1.16 )
                    if (mp4api_record_ScheduleStart(m_clipEncoderHandle, m_clipTemplate, durationSeconds, m_clipNumber, 1) == 1)
                    {
                        m_clipName = m_clipTemplate;
                        ib_isClipRecording = true;
                        m_errCode = 0;
                        m_errMessage = "OK";
                        return true;
                    }
                    else
                    {
                        m_errMessage = "Record Failed";
                        m_errCode = PelnoVoEncoderErrorCode.E_RECORD_FAILED;
                        ib_isClipRecording = false;
                        return false;
                    }
                }
                else
                {
                    m_errCode = PelnoVoEncoderErrorCode.E_NOTOPEN;
                    m_errMessage = "Not Open";
                    return false;
                }
            }
            else
            {
                if (m_clipEncoderHandle != 0)
                {
                    q_discard               = 0;
                    m_clipNumber            = fileNumber; // if u cant be bothered setting file numbers is this, its ok, just set it to zero and leave it for the SDK API to deal with.
                    m_clipTemplate          = fileTemplate;
                    // Cleared so the state reflects that this clip was not started by
                    // ScheduleStart. In clip SDK mode ClipStop calls mp4api_clip_Stop regardless
                    // of this flag.
                    m_bClipScheduleRecord   = false;
                    if (mp4api_clip_Start(m_clipEncoderHandle, m_clipTemplate, m_clipNumber, durationSeconds, clipPreRoll) == 1)
                    {
                        // return the filename to the caller
                        StringBuilder   q_clipNameBuffer;

                        q_clipNameBuffer    = new StringBuilder (512);
                        // The start time also goes to q_discard here, so m_clipStartTime is not
                        // updated until clipName or clipRecTimecode is read.
                        mp4api_clip_GetFileInfo(m_clipEncoderHandle, q_clipNameBuffer, ref q_discard, ref q_discard, ref q_discard, ref q_discard, ref q_discard);
                        m_clipName          = q_clipNameBuffer.ToString();
                        ib_isClipRecording  = true;
                        m_errCode           = 0;
                        m_errMessage        = "OK";
                        return true;
                    }
                    else
                    {
                        m_errMessage = "Record Failed";
                        m_errCode = PelnoVoEncoderErrorCode.E_RECORD_FAILED;
                        ib_isClipRecording = false;
                        return false;
                    }
                }
                else
                {
                    m_errCode = PelnoVoEncoderErrorCode.E_NOTOPEN;
                    m_errMessage = "Not Open";
                    return false;
                }
            }
        }
        /** @brief Stops an ongoing clip recording
         * @return Returns true if successful, false otherwise
         */
        public override bool ClipStop()
        {
            if (!(ib_useClipSDK))
            {
                if (m_clipEncoderHandle != 0)
                {
                    if (m_bClipScheduleRecord)
                        mp4api_record_ScheduleStop(m_clipEncoderHandle);
                    else
                        mp4api_record_Stop(m_clipEncoderHandle);
                    ib_isClipRecording = false;
                    m_errCode = 0;
                    m_errMessage = "OK";
                    return true;
                }
                else
                {
                    m_errCode = PelnoVoEncoderErrorCode.E_NOTOPEN;
                    m_errMessage = "Not Open";
                    return false;
                }
            }
            else
            {
                if (m_clipEncoderHandle != 0)
                {
                    // The SDK's return value is ignored, so success here only means a clip handle
                    // was present.
                    mp4api_clip_Stop(m_clipEncoderHandle);
                    ib_isClipRecording = false;
                    m_errCode = 0;
                    m_errMessage = "OK";
                    return true;
                }
                else
                {
                    m_errCode = PelnoVoEncoderErrorCode.E_NOTOPEN;
                    m_errMessage = "Not Open";
                    return false;
                }
            }
        }
        /// <summary>
        /// The black box functions are not available on this encoder. Each one records
        /// E_UNSUPPORTED and returns false, in line with isBlackBoxSupported.
        /// </summary>
        public override bool BlackBoxOpen()
        {
            m_errCode       = PelnoVoEncoderErrorCode.E_UNSUPPORTED;
            m_errMessage    = "Unsupported";
            return (false);
        }
        public override bool BlackBoxRecord()
        {
            m_errCode       = PelnoVoEncoderErrorCode.E_UNSUPPORTED;
            m_errMessage    = "Unsupported";
            return (false);
        }
        public override bool BlackBoxStop()
        {
            m_errCode       = PelnoVoEncoderErrorCode.E_UNSUPPORTED;
            m_errMessage    = "Unsupported";
            return (false);
        }
        public override bool BlackBoxClose()
        {
            m_errCode       = PelnoVoEncoderErrorCode.E_UNSUPPORTED;
            m_errMessage    = "Unsupported";
            return (false);
        }
        public override bool isBlackBoxSupported()
        {
            return false;
        }
        // Property support
        /** @brief Set the value of the named property, in an integer format
         * @param aProperty The property string name
         * @param aValue An integer value representing the property
         * @return true if SetProperty succeeds, false otherwise.
         */
        public override bool SetProperty(string aProperty, int aValue)
        {
            // Properties the base class accepts never reach this switch, so a name here cannot
            // override a base property.
            if (base.SetProperty(aProperty, aValue))
                return true;
            switch (aProperty)
            {
                case "useClipSDK":
                    // ClipOpen, ClipClose, ClipRecord and ClipStop all branch on this flag, so it
                    // must not change while a clip connection is open. With the flag on,
                    // m_clipEncoderHandle is the main connection. Turning the flag off before
                    // ClipClose would pass that handle to mp4api_encoder_close and drop the main
                    // connection. Turning it on would leave the second connection open.
                    ib_useClipSDK = (aValue != 0);
                    break;
                case "volume":
                    mp4api_preview_SetVolume(m_encoderHandle, aValue);
                    break;
                case "mute":
                    mp4api_preview_Mute(m_encoderHandle, aValue);
                    // Kept locally because GetProperty and ListProperties return this value
                    // without asking the SDK.
                    ii_mute =  aValue;
                    break;
                case "clipPreRoll":
                // All three names set the same field, so they always read back the same value.
                case "clipPreRollSecs":
                case "clipPreRollGops":
                    m_clipPreRollGops = aValue;
                    break;
                default:
                    return false;
            }
            return true;
        }
        /** @brief Get the value of the named property, in an integer format
         * @param aProperty The property string name
         * @param aValue An integer value representing the property
         * @return true if GetProperty succeeds, false otherwise.
         */
        public override bool GetProperty(string aProperty, ref int aValue)
        {
            if (base.GetProperty(aProperty, ref aValue))
                return true;
            switch (aProperty)
            {
                case "useClipSDK":
                    aValue = (ib_useClipSDK)?1:0;
                    break;
                case "volume":
                    aValue =  mp4api_preview_GetVolume(m_encoderHandle);
                    break;
                case "mute":
                    aValue = ii_mute;
                    break;
                case "clipPreRoll":
                case "clipPreRollSecs":
                case "clipPreRollGops":
                    aValue = m_clipPreRollGops;
                    break;
                default:
                    return false;
            }
            return true;
        }
        /** @brief List the encoder's own properties
         * @return one table a property: name, description, type (N=number), current value
         */
        public override System.Collections.Generic.List<string[]> ListProperties()
        {
            System.Collections.Generic.List<string[]> properties = new System.Collections.Generic.List<string[]>();
            properties.Add(new string[] { "useClipSDK", "1 to record clips with Axxon's clip SDK, 0 with the built in clipping", "N", ((ib_useClipSDK)?1:0).ToString() });
            // The volume is read from the SDK on each call, while mute comes from the locally
            // tracked value.
            properties.Add(new string[] { "volume", "preview volume", "N", mp4api_preview_GetVolume(m_encoderHandle).ToString() });
            properties.Add(new string[] { "mute", "preview mute state", "N", ii_mute.ToString() });
            properties.Add(new string[] { "clipPreRoll", "clip pre-roll", "N", m_clipPreRollGops.ToString() });
            return properties;
        }
    }
}
