/*
 * Checks whether a host answers a ping, and defines an abstract encoder base class that holds
 * connection settings, error and status text, and recording state for four capture modes:
 * continuous file recording, clip saving, blackbox recording and still capture. Typed properties
 * and the string-keyed SetProperty/GetProperty pairs read and write the same protected fields, so
 * a value set by key is seen by the property and the reverse. The timecode properties turn the
 * clock into Unix seconds and subtract a per-mode start second to give elapsed seconds. isOpen,
 * isClipOpen and isBlackBoxOpen report true only when the SDK handle and the matching encoder
 * handle are nonzero, and nothing in this base class sets those handles. Derived classes must
 * supply Open/Close and the record, clip, blackbox and still operations.
 */
using System;
using System.Net.NetworkInformation;

namespace PelnoVo
{
    // class to help determine avaliability of an encoder
    public class PelnoVoLanProbe
    {
        /// <summary>
        /// Returns true only when one ICMP echo to the given name or address comes back with
        /// Success; every other outcome, including an exception, gives false.
        /// </summary>
        public static bool ping(string a_ipAddress)
        {
            // The using block disposes the Ping object on both the early returns and the normal
            // path.
            using (Ping l_ping = new Ping())
            {
                PingReply l_result;
                try
                {
                    // Waits at most 100 ms for a reply, so a slow but live host can still be
                    // reported as unreachable.
                    l_result = l_ping.Send(a_ipAddress, 100);
                }
                catch   // a name that can't be resolved or reached
                {
                    return false;
                }
                // Any status other than Success, such as TimedOut, counts as not reachable.
                if (l_result.Status != IPStatus.Success)
                    return false;
            }
            // Reached only when Send returned a reply whose status was Success.
            return true;
        }
    }
    // the master encoder interface for basic operations.
    internal abstract class PelnoVoEncoder : INETmcEncoder
    {
        protected string m_version;
        protected string m_type;
        protected string m_errMessage;
        protected int m_errCode;
        protected string m_status;
        protected string m_overlayDevice = "";
        protected string m_overlayConfig = "9600,8,N,1,-";
        protected int m_appHandle;
        protected int m_callbackMsgID;
        protected int m_w1Hnd;
        /// <summary>
        /// Handle to the SDK; it must be nonzero, together with the matching encoder handle, for
        /// isOpen, isClipOpen or isBlackBoxOpen to return true.
        /// </summary>
        protected int m_hSdk;
        /// <summary>
        /// Handle for the file-recording connection, checked by isOpen.
        /// </summary>
        protected int m_encoderHandle;
        protected string m_encoderIP = "";
        protected string m_encoderUser = "";
        protected string m_encoderPwd = "";
        /// <summary>
        /// Message ID and handle for clip saving; isClipOpen checks the handle.
        /// </summary>
        protected int m_clipCallbackMsgID;
        protected int m_clipEncoderHandle;
        /// <summary>
        /// Stored and returned by clipPreRoll without any check on its range.
        /// </summary>
        protected int m_clipPreRollGops;
        /// <summary>
        /// Message ID and handle for blackbox recording; isBlackBoxOpen checks the handle.
        /// </summary>
        protected int m_blackboxCallbackMsgID;
        protected int m_blackboxEncoderHandle;
        protected int m_encoderCmd;
        protected int m_encoderRtspCmd;
        protected int m_encoderVideo;
        protected int m_encoderAudio;

        protected string m_mediaType = "avi";
        protected string m_mediaCodec = "MP4";

        protected bool ib_isFileRecording;
        protected bool ib_isClipRecording;
        protected bool ib_isBlackboxRecording;

        /// <summary>
        /// Last whole second, taken from the clock, at which recTimecode was read; recTimecode only
        /// checks whether the start second is set when this value moves forward.
        /// </summary>
        protected long m_recLastQueryTime;
        /// <summary>
        /// Unix second at which the file timecode starts; 0 means unset, and recTimecode then fills
        /// it in on its next read.
        /// </summary>
        protected int m_fileStartTime;
        protected double m_Timecode;
        protected string m_fileTemplate = "";
        protected double m_maxFileDuration;
        protected int m_maxFileSize;
        protected int m_fileNumber;
        protected bool m_bScheduleRecord;
        protected string m_fileName = "";

        // for clip recording
        protected long m_clipLastQueryTime;
        protected double m_clipTimecode;
        protected string m_clipTemplate = "";
        protected int m_clipNumber;
        protected bool m_bClipScheduleRecord;
        protected int m_clipStartTime;
        protected string m_clipName = "";

        // for blackbox recording
        protected long m_bbLastQueryTime;
        protected int m_bbStartTime;              // UTC time when we last started a BB record
        protected double m_bbTimecode;            // the BB record time
        protected string m_bbTemplate = "";       // the template for the BB naming scheme.
        protected double m_maxBBDuration;         // longest time we can record a BB clip
        protected int m_maxBBSize;                // largest size we can reach before starting another BB clip
        protected int m_bbNumber;                 // the current file number
        protected string m_bbName = "";           // the name of the current file

        // for still capture
        protected long m_stillLastQueryTime;
        protected string m_stillTemplate = "";
        protected string m_stillName = "";        // the name of our current capture
        protected int m_stillNumber;              // the number of the still capture file

        // time and epoch adjustments.
        protected long c_UnixTimeOffset;
        /// <summary>
        /// Number of 100 ns file-time ticks in one second, used to turn file times into whole or
        /// fractional seconds.
        /// </summary>
        protected long c_FileTimeMultipler;

        // properties

        public virtual string mediaType
        {
            get { return m_mediaType; }
            set { m_mediaType = value; }
        }
        public virtual string mediaCodec
        {
            get { return m_mediaCodec; }
            set { m_mediaCodec = value; }
        }

        /// <summary>
        /// Stores the application handle and the three message IDs (file, clip, blackbox), and puts
        /// every handle and error field into a closed, no-error state.
        /// </summary>
        public PelnoVoEncoder(int appHandle, int msgID, int clipMsgID, int blackboxMsgID)
        {
            // initializations
            c_UnixTimeOffset = new DateTime(1970, 1, 1).ToFileTimeUtc();
            // c_UnixTimeOffset holds the Unix epoch as a UTC file time (100 ns ticks since 1601);
            // subtracting it from a file time and dividing by 10,000,000 gives Unix seconds.
            c_FileTimeMultipler = 10000000;

            // Zero handles make isOpen, isClipOpen and isBlackBoxOpen all report closed until
            // other code assigns them.
            m_hSdk = 0;
            m_w1Hnd = 0;
            m_appHandle = appHandle;
            m_encoderHandle = 0;             // handle to the encoder (as opposed to the sdk)
            m_clipEncoderHandle = 0;
            m_blackboxEncoderHandle = 0;

            m_mediaType = "avi";
            m_mediaCodec = "MP4";

            m_callbackMsgID = msgID;
            m_clipCallbackMsgID = clipMsgID;
            m_blackboxCallbackMsgID = blackboxMsgID;

            m_errCode = 0;
            m_errMessage = "OK";
            // Starts OFFLINE with error code 0 and message "OK".
            m_status = "OFFLINE";

            m_fileTemplate = "";
            m_clipTemplate = "";
            m_stillTemplate = "";

            m_encoderCmd = 0;
        }

        // Version test
        public abstract string Version { get; }

        // Shutdown tests
        public abstract void Shutdown();

        // file recording interface
        //    set or query
        public virtual string overlayDevice
        {
            get { return m_overlayDevice; }
            set { m_overlayDevice = value; }
        }
        public virtual string overlayConfig
        {
            get { return m_overlayConfig; }
            set { m_overlayConfig = value; }
        }
        public virtual string encoderType
        {
            get { return m_type; }
            set { m_type = value; }
        }
        public virtual string encoderVersion
        {
            get { return m_version; }
            set { m_version = value; }
        }
        public virtual string encoderIP
        {
            get { return m_encoderIP; }
            set { m_encoderIP = value; }
        }
        public virtual string encoderPwd
        {
            get { return m_encoderPwd; }
            set { m_encoderPwd = value; }
        }
        public virtual string encoderUser
        {
            get { return m_encoderUser; }
            set { m_encoderUser = value; }
        }

        public virtual int encoderCmdPort
        {
            get { return m_encoderCmd; }
            set { m_encoderCmd = value; }
        }
        public virtual int encoderRtspPort
        {
            get { return m_encoderRtspCmd; }
            set { m_encoderRtspCmd = value; }
        }
        public virtual int encoderVideoPort
        {
            get { return m_encoderVideo; }
            set { m_encoderVideo = value; }
        }
        public virtual int encoderAudioPort
        {
            get { return m_encoderAudio; }
            set { m_encoderAudio = value; }
        }

        /// <summary>
        /// Stores the window handle through previewHwnd and returns it unchanged.
        /// </summary>
        public virtual int previewRedraw(int wHnd)
        {
            previewHwnd = wHnd;
            return wHnd;
        }
        public virtual int previewHwnd
        {
            get { return m_w1Hnd; }
            set { m_w1Hnd = value; }
        }

        public virtual string fileTemplate
        {
            get { return m_fileTemplate; }
            set { m_fileTemplate = value; }
        }
        public virtual double fileMaxDuration
        {
            get { return m_maxFileDuration; }
            set { m_maxFileDuration = value; }
        }
        public virtual int fileMaxSize
        {
            get { return m_maxFileSize; }
            set { m_maxFileSize = value; }
        }
        public virtual int fileNumber
        {
            get { return m_fileNumber; }
            set { m_fileNumber = value; }
        }
        public virtual string fileName
        {
            get { return m_fileName; }
            set { m_fileName = value; }
        }
        /// <summary>
        /// Returns the template as given; a derived class can override this to expand it into a
        /// real name.
        /// </summary>
        public virtual string guessFilename(string asFileTemplate)
        {
            return (asFileTemplate);
        }


        /// <summary>
        /// Elapsed seconds since m_fileStartTime, with a fractional part; the first read after the
        /// start second is cleared sets the start to the current second, so that read returns a
        /// value below one second.
        /// </summary>
        public virtual double recTimecode
        {
            get
            {
                long queryTime;
                DateTime now = DateTime.Now;
                // Whole seconds of the current time, used only to notice that a new second has
                // begun.
                queryTime = now.ToFileTime() / c_FileTimeMultipler;
                if (queryTime > m_recLastQueryTime)
                {
                    m_recLastQueryTime = queryTime;
                    // Nothing in this class sets the start back to 0, so after the first read the
                    // start stays fixed and the timecode keeps growing.
                    if (m_fileStartTime == 0)
                        m_fileStartTime = (int)((DateTime.Now.ToFileTimeUtc() - c_UnixTimeOffset) / c_FileTimeMultipler);
                }
                // For example, a start of 1,000,000 and a current time of 1,000,002.5 Unix seconds
                // give 2.5.
                m_Timecode = ((double)(DateTime.Now.ToFileTimeUtc() - c_UnixTimeOffset) / (double)c_FileTimeMultipler) - m_fileStartTime;
                return m_Timecode;
            }
            set
            {
                // Assignments are ignored; the value always comes from the clock and
                // m_fileStartTime.
                ;
            }
        }

        // black box recording interface
        public virtual string blackboxTemplate
        {
            get { return m_bbTemplate; }
            set { m_bbTemplate = value; }
        }
        public virtual int blackboxNumber
        {
            get { return m_bbNumber; }
            set { m_bbNumber = value; }
        }
        public virtual double blackboxMaxDuration
        {
            get { return m_maxBBDuration; }
            set { m_maxBBDuration = value; }
        }
        public virtual int blackboxMaxSize
        {
            get { return m_maxBBSize; }
            set { m_maxBBSize = value; }
        }
        public virtual string blackboxName
        {
            get { return m_bbName; }
            set { m_bbName = value; }
        }
        /// <summary>
        /// Works like recTimecode, but uses the blackbox start and last-query fields.
        /// </summary>
        public virtual double blackboxTimecode
        {
            // in seconds
            get
            {
                long queryTime;
                DateTime now = DateTime.Now;
                queryTime = now.ToFileTime() / c_FileTimeMultipler;
                if (queryTime > m_bbLastQueryTime)
                {
                    m_bbLastQueryTime = queryTime;
                    if (m_bbStartTime == 0)
                        m_bbStartTime = (int)((DateTime.Now.ToFileTimeUtc() - c_UnixTimeOffset) / c_FileTimeMultipler);
                }
                // Current Unix seconds, with fraction, minus the blackbox start second.
                m_bbTimecode = ((double)(DateTime.Now.ToFileTimeUtc() - c_UnixTimeOffset) / (double)c_FileTimeMultipler) - m_bbStartTime;
                return m_bbTimecode;
            }
            set
            { 
                // Moves the start second back by the given value so the getter returns that value
                // now; setting 30 at Unix second 1,000,100 stores a start of 1,000,070. Any
                // fraction of the value is dropped when the start is computed.
                m_bbLastQueryTime = DateTime.Now.ToFileTime() / c_FileTimeMultipler;
                m_bbTimecode = value;
                m_bbStartTime = (int)((DateTime.Now.ToFileTimeUtc() - c_UnixTimeOffset) / c_FileTimeMultipler) - (int)m_bbTimecode;
            }
        }

        // clip save recording interface
        public virtual int clipPreRoll
        {
            get { return m_clipPreRollGops; }
            set { m_clipPreRollGops = value; }
        }
        public virtual string clipTemplate
        {
            get { return m_clipTemplate; }
            set { m_clipTemplate = value; }
        }
        public virtual string clipName
        {
            get { return m_clipName; }
            set { m_clipName = value; }
        }
        /// <summary>
        /// Has no lazy start: while m_clipStartTime is still 0 the getter returns the full Unix
        /// time in seconds, not an elapsed time.
        /// </summary>
        public virtual double clipRecTimecode
        {
            // in seconds
            get
            {
                // For example, a start of 1,000,000 read at 1,000,004.2 Unix seconds gives 4.2.
                m_clipTimecode = ((DateTime.Now.ToFileTimeUtc() - c_UnixTimeOffset) / (double)c_FileTimeMultipler) - m_clipStartTime;
                return m_clipTimecode;
            }
            // Sets the start to the current Unix seconds minus the value, cut to an int after the
            // subtraction, so a later read returns about the value plus the time since.
            set
            { m_clipStartTime = (int)((DateTime.Now.ToFileTimeUtc() - c_UnixTimeOffset) / (double)c_FileTimeMultipler - value); }
        }
        public virtual int clipNumber
        {
            get { return m_clipNumber; }
            set { m_clipNumber = value; }
        }
        
        // still capture interface
        public virtual string stillTemplate
        {
            get { return m_stillTemplate; }
            set { m_stillTemplate = value; }
        }
        public virtual string stillName
        {
            get { return m_stillName; }
            set { m_stillName = value; }
        }
        public virtual int stillNumber
        {
            get { return m_stillNumber; }
            set { m_stillNumber = value; }
        }
        /// <summary>
        /// Stores an arbitrary int in the still last-query field and returns it, cut to int; no
        /// clock is used here.
        /// </summary>
        public virtual int stillTimecode
        {
            get { return (int)m_stillLastQueryTime;  }
            set { m_stillLastQueryTime = value; }
        }

        /// <summary>
        /// Sets an integer setting by key and returns true for a known key and false for any other;
        /// "window" and "preview" both set the same preview handle.
        /// </summary>
        public virtual bool SetProperty(string aProperty, int aValue)
        {
            switch (aProperty)
            {
                case "window":
                    previewHwnd = aValue;
                    return true;
                case "preview":
                    previewHwnd = aValue;
                    return true;
                case "cmdport":
                    encoderCmdPort = aValue;
                    return true;
                case "rtspport":
                    encoderRtspPort = aValue;
                    return true;
                case "videoport":
                    encoderVideoPort = aValue;
                    return true;
                case "audioport":
                    encoderAudioPort = aValue;
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Sets a string setting by key; "server" is another name for encoderIP, and
        /// "password"/"username" are other names for the credential keys. Unknown keys return
        /// false.
        /// </summary>
        public virtual bool SetProperty(string aProperty, string aValue)
        {
            switch (aProperty)
            {
                // Type and version cannot be set through this method; the key is recognised but
                // the call returns false.
                case "type":
                    return false;
                case "version":
                    return false;
                case "encoderIP":
                    encoderIP = aValue;
                    return true;

                case "server":
                    encoderIP = aValue;
                    return true;

                case "password":
                case "encoderPwd":
                    encoderPwd = aValue;
                    return true;

                case "username":
                case "encoderUser":
                    encoderUser = aValue;
                    return true;
                case "cmdport":
                    // Text that Convert.ToInt32 cannot parse, such as "abc", or a number too large
                    // for an int, falls back to a default port (80 here, 6000, 6001 and 6002
                    // below), and the call still returns true.
                    try
                    {
                        encoderCmdPort = Convert.ToInt32(aValue);
                    }
                    catch
                    {
                        encoderCmdPort = 80;
                    }
                    return true;
                case "rtspport":
                    try
                    {
                        encoderRtspPort = Convert.ToInt32(aValue);
                    }
                    catch
                    {
                        encoderRtspPort = 6000;
                    }
                    return true;
                case "videoport":
                    try
                    {
                        encoderVideoPort = Convert.ToInt32(aValue);
                    }
                    catch
                    {
                        encoderVideoPort = 6001;
                    }
                    return true;
                case "audioport":
                    try
                    {
                        encoderAudioPort = Convert.ToInt32(aValue);
                    }
                    catch
                    {
                        encoderAudioPort = 6002;
                    }
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Reads the same integer keys that the integer SetProperty writes, leaving aValue
        /// untouched and returning false for unknown keys.
        /// </summary>
        public virtual bool GetProperty(string aProperty, ref int aValue)
        {
            switch (aProperty)
            {
                case "window":
                    aValue = previewHwnd;
                    return true;
                case "preview":
                    aValue = previewHwnd;
                    return true;
                case "cmdport":
                    aValue = encoderCmdPort;
                    return true;
                case "rtspport":
                    aValue = encoderRtspPort;
                    return true;
                case "videoport":
                    aValue = encoderVideoPort;
                    return true;
                case "audioport":
                    aValue = encoderAudioPort;
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Reads string settings by key, including "type" and "version", which cannot be set by
        /// key; "server" is not recognised here, although SetProperty accepts it.
        /// </summary>
        public virtual bool GetProperty(string aProperty, ref string aValue)
        {
            switch (aProperty)
            {
                case "type":
                    aValue = encoderType;
                    return true;
                case "version":
                    aValue = encoderVersion;
                    return true;
                case "encoderIP":
                    aValue = encoderIP;
                    return true;

                case "password":
                case "encoderPwd":
                    aValue = encoderPwd;
                    return true;

                case "username":
                case "encoderUser":
                    aValue = encoderUser;
                    return true;
                case "cmdport":
                    // Port values are returned as decimal text.
                    aValue = encoderCmdPort.ToString();                    
                    return true;
                case "rtspport":
                    aValue = encoderRtspPort.ToString();
                    return true;
                case "videoport":
                    aValue = encoderVideoPort.ToString();
                    return true;
                case "audioport":
                    aValue = encoderAudioPort.ToString();
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Returns "" for an unknown key; a known key whose field was never set, such as type or
        /// version, can return null.
        /// </summary>
        public virtual string GetProperty(string aProperty)
        {
            string aValue = "";
            if (GetProperty(aProperty, ref aValue))
                return aValue;
            return "";
        }

        /// <summary>
        /// Returns null here, not an empty list, so callers must handle null.
        /// </summary>
        public virtual System.Collections.Generic.List<string[]> ListProperties()
        {
            // base class doesn't have specific properties
            return null;
        }

        /// <summary>
        /// Passes the current file, clip and still templates to the three-argument overload.
        /// </summary>
        public virtual void SyncFileTemplates()
        {
            SyncFileTemplates(m_fileTemplate, m_clipTemplate, m_stillTemplate);
        }
        /// <summary>
        /// Does nothing here; a derived override receives the templates as examples.
        /// </summary>
        public virtual void SyncFileTemplates(string fileExample, string clipExample, string stillExample)
        {
            ;
        }

        // Request Info from the encoder.
        public virtual int getErrorCode()
        {
            return m_errCode;
        }
        public virtual string getErrorMessage()
        {
            return m_errMessage;
        }
        /// <summary>
        /// Returns the version field, the same value as encoderVersion and GetProperty("version").
        /// </summary>
        public virtual string getEncoderInfo()
        {
            return m_version;
        }
        public virtual string getEncoderType()
        {
            return m_type;
        }
        public virtual string getEncoderStatus()
        {
            return m_status;
        }
        public virtual string getMediaType()
        {
            return m_mediaType;
        }
        public virtual string getMediaCodec()
        {
            return m_mediaCodec;
        }

        // check if we have an open connection to an encoder
        public virtual bool isOpen()
        {
            // Open only when both the SDK handle and the file-recording encoder handle are
            // nonzero.
            if (m_hSdk == 0) return false;
            if (m_encoderHandle == 0) return false;
            return true;
        }
        // start and stop the encoder
        public abstract bool Open();
        public abstract void Close();

        // check the recording states.
        public virtual bool isFileRecording()
        {
            return ib_isFileRecording;
        }
        /// <summary>
        /// Overload that sets the file-recording flag and returns the value just set.
        /// </summary>
        public virtual bool isFileRecording(bool newRecordingState)
        {
            ib_isFileRecording = newRecordingState;
            return newRecordingState;
        }
        public virtual bool isRecordSupported()
        {
            return true;
        }
        /// <summary>
        /// Reads and writes the same flag as the isFileRecording overloads.
        /// </summary>
        public virtual bool fileRecording
        {
            get { return ib_isFileRecording; }
            set { ib_isFileRecording = value; }
        }


        // start and stop recording
        public abstract bool Record();
        /// <summary>
        /// Overloads for recording with a template, a duration in seconds and a starting file
        /// number, or with a duration alone.
        /// </summary>
        public abstract bool Record(string fileTemplate, int durationSeconds, int fileNumber);
        public abstract bool Record(int durationSeconds);
        public abstract bool Pause();
        public abstract bool Stop();

        // still capture interface
        public abstract bool Still(string asFilename);
        public abstract bool StillRequest(string asFilename);
        public abstract bool StillSave(string asFilename);
        public virtual bool isStillSupported()
        {
            return true;
        }

        // clip save interface
        // check the recording states.
        public virtual bool isClipOpen()
        {
            // Open only when both the SDK handle and the clip encoder handle are nonzero.
            if (m_hSdk == 0) return false;
            if (m_clipEncoderHandle == 0) return false;
            return true;
        }
        public abstract bool ClipOpen();
        public abstract bool ClipClose();

        // check the recording states.
        public virtual bool isClipRecording()
        {
            return ib_isClipRecording;
        }
        /// <summary>
        /// Sets the clip-recording flag and returns the value just set.
        /// </summary>
        public virtual bool isClipRecording(bool newRecordingState)
        {
            ib_isClipRecording = newRecordingState;
            return newRecordingState;
        }
        public virtual bool isClipSupported()
        {
            return true;
        }
        public virtual bool clipRecording
        {
            get { return ib_isClipRecording; }
            set { ib_isClipRecording = value; }
        }

        // start and stop recording
        public abstract bool ClipRecord();
        public abstract bool ClipRecord(string fileTemplate, int durationSeconds, int fileNumber);
        public abstract bool ClipRecord(int durationSeconds);
        public abstract bool ClipStop();

        // blackbox	interface
        public virtual bool isBlackBoxOpen()
        {
            // Open only when both the SDK handle and the blackbox encoder handle are nonzero.
            if (m_hSdk == 0) return false;
            if (m_blackboxEncoderHandle == 0) return false;
            return true;
        }
        public abstract bool BlackBoxOpen();
        public abstract bool BlackBoxClose();

        // check the recording states.
        public virtual bool isBlackBoxRecording()
        {
            return ib_isBlackboxRecording;
        }
        public virtual bool isBlackBoxSupported()
        {
            return true;
        }
        /// <summary>
        /// Unlike the file and clip overloads, this setter returns nothing.
        /// </summary>
        public virtual void isBlackBoxRecording(bool newRecordingState)
        {
            ib_isBlackboxRecording = newRecordingState;
        }

        // start and stop recording
        public abstract bool BlackBoxRecord();
        public abstract bool BlackBoxStop();

    }
}
