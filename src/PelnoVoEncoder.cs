using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace PelnoVo
{
    /// <summary>
    /// Implementation of the EMP encoder/recorder
    /// </summary>
    public interface INETmcEncoder
    {
        /// <summary>
        /// get the last error Message
        /// </summary>
        /// <returns>a string containing the last error message, or null if there is no error</returns>
        string getErrorMessage();

        /// <summary>
        /// get the last error code
        /// </summary>
        /// <returns>an integer containing the last error code, or 0 if there is no error</returns>
        int getErrorCode();

        /// <summary>
        /// get encoder informations
        /// </summary>
        string getEncoderInfo();
        /// <summary>
        /// get name of encoder type
        /// </summary>
        string getEncoderType();
        /// <summary>
        /// get encoder status
        /// </summary>
        string getEncoderStatus();
        /// <summary>
        /// get type of media
        /// </summary>
        string getMediaType();
        /// <summary>
        /// get name of media codec
        /// </summary>
        string getMediaCodec();

        /// <summary>
        /// get or set the Preview window handle used by the encoder
        /// this can be set only if encoder is not open, otherwise it return an error code
        /// </summary>
        int previewHwnd { get; set; }

        /// <summary>
        /// redraw Preview window
        /// use 0 to use the default hwnd given at init
        /// use a window handle return by CreateWindow system call
        /// return E_SUCCESS if redraw succeed, or an error code if an error occurs
        /// </summary>
        int previewRedraw(int wHnd);

        /// <summary>
        /// get or set the name of the best overlay device to open
        /// this can't be changed once it has been opened, otherwise an error code will be return
        /// </summary>
        string overlayDevice { get; set; }

        /// <summary>
        /// get or set the advanced parameters string
        /// check encoder documentation to test the support of a parameter or to get the available value
        /// </summary>
        string overlayConfig { get; set; }

        /// <summary>
        /// Filename template used for Record
        /// <p class="MsoNormal" style="MARGIN: 0cm 0cm 0pt">Template can includes the following parameters
        /// <table border="1" cellpadding="0" style="WIDTH: 100%; BORDER-COLLAPSE: collapse" cellspacing="0">
        ///   <tbody>
        ///     <tr>
        ///       <td style="WIDTH: 23.05%; PADDING-BOTTOM: 0.75pt; PADDING-LEFT: 0.75pt; BACKGROUND-COLOR: #d9e2f3; PADDING-RIGHT: 0.75pt" valign="top" width="24%">
        ///       <p><b>Keyword</b></p>
        ///       </td>
        ///       <td style="WIDTH: 77.9%; PADDING-BOTTOM: 0.75pt; PADDING-LEFT: 0.75pt; BACKGROUND-COLOR: #d9e2f3; PADDING-RIGHT: 0.75pt" valign="top" width="76%">
        ///       <p><b>Description</b></p>
        ///       </td>
        ///     </tr>
        ///     <tr>
        ///       <td style="WIDTH: 23.05%; PADDING-BOTTOM: 0.75pt; PADDING-LEFT: 0.75pt; PADDING-RIGHT: 0.75pt" valign="top" width="24%">
        ///       <p>%DIR%</p>
        ///       </td>
        ///       <td style="WIDTH: 77.9%; PADDING-BOTTOM: 0.75pt; PADDING-LEFT: 0.75pt; PADDING-RIGHT: 0.75pt" valign="top" width="76%">
        ///       <p>Digits {%DIR%=<em>n</em>} Specifies the directory including path of the file name.
        ///       Use a string {%DIR%="text"} to add text to the directory path.
        ///       Use an escape sequence %% to use a percent sign in the path.
        ///       This key supports lower/upper/title formatting (ex. %dir%).
        ///       <br>
        ///       The number of digits <em>n</em> can be increased with leading zeros.</p>Date Format {%DATE%="<em>format</em>"} Specifies the format, using one of the following characters for each part of the date format. Use a string {%DIR%="text"} to add text to the directory path.
        ///       <ul style="MARGIN-TOP: 0cm" type="disc">
        ///         <li class="MsoNormal">%d - Day of the month (01-31).
        ///         </li>
        ///         <li class="MsoNormal">%j - Julian day (001-366).
        ///         </li>
        ///         <li class="MsoNormal">%m - Month of the year (01-12).
        ///         </li>
        ///         <li class="MsoNormal">%y - Year without century, as a decimal number (00-99).
        ///         </li>
        ///         <li class="MsoNormal">%Y - Year with century, as a decimal number.</li>
        ///       </ul>
        ///       <p>This key supports precision and lower/upper/title formatting (ex. %filename%).</p>
        ///       <p class="MsoNormal">
        ///       </p></td>
        ///     </tr>
        ///     <tr>
        ///       <td style="WIDTH: 23.05%; PADDING-BOTTOM: 0.75pt; PADDING-LEFT: 0.75pt; PADDING-RIGHT: 0.75pt" valign="top" width="24%">
        ///       <p>%FILENAME%</p>
        ///       </td>
        ///       <td style="WIDTH: 77.9%; PADDING-BOTTOM: 0.75pt; PADDING-LEFT: 0.75pt; PADDING-RIGHT: 0.75pt" valign="top" width="76%">
        ///       <p>Digits {%FILENAME%=<em>n</em>} Specifies the title of the file. This setting can be used to specify multiple titles to one recorder;<br><em>n</em> is the number of digits the file title will have. The number of digits can be increased with leading zeros.</p>
        ///       </td>
        ///     </tr>
        ///     <tr>
        ///       <td style="WIDTH: 23.05%; PADDING-BOTTOM: 0.75pt; PADDING-LEFT: 0.75pt; PADDING-RIGHT: 0.75pt" valign="top" width="24%">
        ///       <p>%FILENUM%</p>
        ///       </td>
        ///       <td style="WIDTH: 77.9%; PADDING-BOTTOM: 0.75pt; PADDING-LEFT: 0.75pt; PADDING-RIGHT: 0.75pt" valign="top" width="76%">
        ///       <p>Digits {%FILENUM%=n} Specifies the file and index numbering<br><em>n</em> is the number of digits the file and index numbering will have.<br>The number of digits can be increased with leading zeros.</p>
        ///       </td>
        ///     </tr>
        ///     <tr>
        ///       <td style="WIDTH: 23.05%; PADDING-BOTTOM: 0.75pt; PADDING-LEFT: 0.75pt; PADDING-RIGHT: 0.75pt" valign="top" width="24%">
        ///       <p>%TIMECODE%</p>
        ///       </td>
        ///       <td style="WIDTH: 77.9%; PADDING-BOTTOM: 0.75pt; PADDING-LEFT: 0.75pt; PADDING-RIGHT: 0.75pt" valign="top" width="76%">
        ///       <p class="MsoNormal">Time Format {%TIMECODE%="<em>format</em>"}
        ///       Specifies the format, using one of the following characters for each part of the date format.
        ///       <ul style="MARGIN-TOP: 0cm" type="disc">
        ///         <li class="MsoNormal">%h - Hour in 24-hour format (00-23).
        ///         </li>
        ///         <li class="MsoNormal">%m - Minute as a decimal number (00-59).
        ///         </li>
        ///         <li class="MsoNormal">%s - Second as a decimal number (00-59).
        ///         </li>
        ///         <li class="MsoNormal">%S - Time-zone independent second (00-59 using GPS time reference).
        ///         </li>
        ///         <li class="MsoNormal">%i - Millisecond as a decimal number (000-999).
        ///         </li>
        ///         <li class="MsoNormal">%f - Frame as a decimal number (00-99).
        ///         </li>
        ///       </ul>
        ///       <p>The two last modifiers can be use consecutive to have more accurate time information (%i%f).
        ///       The %i modifier cannot be combined with a digit {%TIMECODE%="3%i%f"} makes no sense.</p>
        ///       This key supports
        ///       <p>precision and lower/upper/title formatting (ex. %timecode%).</p>
        ///       </p></td>
        ///     </tr>
        ///     <tr>
        ///       <td style="WIDTH: 23.05%; PADDING-BOTTOM: 0.75pt; PADDING-LEFT: 0.75pt; PADDING-RIGHT: 0.75pt" valign="top" width="24%">
        ///       <p>%MM%</p>
        ///       </td>
        ///       <td style="WIDTH: 77.9%; PADDING-BOTTOM: 0.75pt; PADDING-LEFT: 0.75pt; PADDING-RIGHT: 0.75pt" valign="top" width="76%">
        ///       <p>Digits {%MM%=<em>n</em>} Specifies the file sub directory numbering <br><em>n</em> is the number of digits the sub directory numbering will have.<br>The number of digits can be increased with leading zeros.</p>
        ///       </td>
        ///     </tr>
        ///     <tr>
        ///       <td style="WIDTH: 23.05%; PADDING-BOTTOM: 0.75pt; PADDING-LEFT: 0.75pt; PADDING-RIGHT: 0.75pt" valign="top" width="24%">
        ///       <p>%SUBDIR%</p>
        ///       </td>
        ///       <td style="WIDTH: 77.9%; PADDING-BOTTOM: 0.75pt; PADDING-LEFT: 0.75pt; PADDING-RIGHT: 0.75pt" valign="top" width="76%">
        ///       <p>Digits {%SUBDIR%=<em>n</em>} Specifies the sub directory naming<br><em>n</em> is the number of digits the sub directory naming will have.<br>The number of digits can be increased with leading zeros.</p>
        ///       </td>
        ///     </tr>
        ///   </tbody>
        /// </table>
        /// <p></p>
        /// </p>
        /// </summary>
        string fileTemplate { get; set; }
        /// <summary>
        /// file number
        /// this parameter can be change only if a FileSetting not already Open
        /// </summary>
        int fileNumber { get; set; }
        /// <summary>
        /// file max duration
        /// if duration is specified the recording will stop when this duration is reach
        /// </summary>
        double fileMaxDuration { get; set; }
        /// <summary>
        /// file max size
        /// if size is specified the recording will stop when filesize exceed this value
        /// </summary>
        int fileMaxSize { get; set; }
        /// <summary>
        /// the record file name after a successfull call to Record method
        /// </summary>
        string fileName { get; set; }
        /// <summary>
        /// internal method to compute a filename from a template
        /// you shouldn't have to use it
        /// </summary>
        string guessFilename(string asFileTemplate);

        /// <summary>
        /// actual timecode in record file
        /// </summary>
        double recTimecode { get; set; }

        /// <summary>
        /// clip file template
        /// </summary>
        string clipTemplate { get; set; }
        /// <summary>
        /// clip file number
        /// this parameter can be change only if a ClipSetting not already Open
        /// </summary>
        int clipNumber { get; set; }

        /// <summary>
        /// clip file timecode
        /// </summary>
        double clipRecTimecode { get; }
        /// <summary>
        /// clip file name
        /// </summary>
        string clipName { get; }

        /// <summary>
        /// backbox file template
        /// </summary>
        string blackboxTemplate { get; set; }
        /// <summary>
        /// blackbox file number
        /// this parameter can be change only if a BlackBoxSetting not already Open
        /// </summary>
        int blackboxNumber { get; set; }
        /// <summary>
        /// file max duration
        /// if duration is specified the recording will stop when this duration is reach
        /// </summary>
        double blackboxMaxDuration { get; set; }
        /// <summary>
        /// file max size
        /// if size is specified the recording will stop when filesize exceed this value
        /// </summary>
        int blackboxMaxSize { get; set; }
        /// <summary>
        /// blackbox file name
        /// </summary>
        string blackboxName { get; set; }

        /// <summary>
        /// actual timecode in blackbox file
        /// </summary>
        double blackboxTimecode { get; set; }

        /// <summary>
        /// still file template
        /// </summary>
        string stillTemplate { get; set; }
        /// <summary>
        /// still file number
        /// this parameter can be change only if a STillSetting not already Open
        /// </summary>
        int stillNumber { get; set; }
        /// <summary>
        /// still file name
        /// </summary>
        string stillName { get; }


        /// <summary>
        /// Set the value of given property
        /// </summary>
        /// <param name="aProperty">Name of property to change</param>
        /// <param name="aValue">New string value</param>
        bool SetProperty(string aProperty, string aValue);
        /// <summary>
        /// Set the value of given property
        /// </summary>
        /// <param name="aProperty">Name of property to change</param>
        /// <param name="aValue">New integer value</param>
        bool SetProperty(string aProperty, int aValue);
        /// <summary>
        /// Get the value of given property
        /// </summary>
        /// <param name="aProperty">Name of Property</param>
        /// <param name="aValue">Referenc where result will be put, will always return a string representation of value</param>
        bool GetProperty(string aProperty, ref string aValue);
        /// <summary>
        /// Get the value of given property
        /// </summary>
        /// <param name="aProperty">Name of Property</param>
        /// <param name="aValue">Referenc where result will be put, if value is not an integer it returns -1</param>
        bool GetProperty(string aProperty, ref int aValue);
        /// <summary>
        /// Get the value of given property
        /// </summary>
        /// <param name="aProperty">Name of Property</param>
        string GetProperty(string aProperty);

        /// <summary>
        /// List properties and return a list of tables of 4 strings :
        /// [0]: name
        /// [1]: description
        /// [2]: type, S=STRING, N=NUMBER
        /// [3]: current value
        /// </summary>
        List<string[]> ListProperties();

        /// <summary>
        /// Open the game board for record but NOT start recording
        /// </summary>
        /// <returns>true if ok</returns>
        bool Open();
        /// <summary>
        /// Close preview and recording if launched
        /// </summary>
        void Close();
        /// <summary>
        /// utility to test if preview and recording has been already launched
        /// </summary>
        bool isOpen();
        /// <summary>
        /// Update Filesetting filenumber with maximum foune in directories
        /// </summary>
        void SyncFileTemplates();

        /// <summary>
        /// Update filename with file number
        /// </summary>
        void SyncFileTemplates(string fileTemplate, string clipTemplate, string stillTemplate);

        /// <summary>
        /// Record with a FileCategory availability
        /// generate a new filename and start record
        /// </summary>
        bool Record();
        /// <summary>
        /// Record With parameters
        /// </summary>
        /// <param name="fileTemplate">FileTemplate used for the Record file, updated with new FileNumber</param>
        /// <param name="durationSeconds">Duration of recording in seconds, 0 to record forever</param>
        /// <param name="fileNumber">FileNumber copued in the Template before recording</param>
        bool Record(string fileTemplate, int durationSeconds, int fileNumber);
        /// <summary>
        /// Record using the actual template and actual filenumber
        /// </summary>
        bool Record(int durationSeconds);
        /// <summary>
        /// utility to test if a recording has been launched
        /// </summary>
        bool isFileRecording();
        /// <summary>
        /// tell if file recording is supported
        /// </summary>
        bool isRecordSupported();

        /// <summary>
        /// a file recording is in progress
        /// </summary>
        bool fileRecording { get; }

        /// <summary>
        /// Pause
        /// </summary>
        bool Pause();
        /// <summary>
        /// Stop
        /// </summary>
        bool Stop();
        /// <summary>
        /// Capture a still image
        /// </summary>
        bool Still(string asFilename);
        /// <summary>
        /// internal method to make an asynchronous still capture with StillSave
        /// </summary>
        /// <param name="asFilename">name of hte file to create</param>
        /// <returns>true if request has been done correctly, false if a request is already in progress</returns>
        bool StillRequest(string asFilename);
        /// <summary>
        /// internal method to complete an asynchronous still capture
        /// when the previous StillRequest call has sent the EMP_STILLSAVE event
        /// </summary>
        bool StillSave(string asFilename);
        /// <summary>
        /// tell  if Still capture is supported
        /// </summary>
        bool isStillSupported();

        /// <summary>
        /// Open recording clip game board.  The still game board record setting has been already configured with a call to StillModify.
        /// </summary>
        /// 
        bool ClipOpen();

        /// <summary>
        /// Close recording clip game board
        /// </summary>
        /// <returns>true if ok</returns>
        bool ClipClose();
        /// <summary>
        /// utility to test if clip record game board is open
        /// </summary>
        bool isClipOpen();
        /// <summary>
        /// utility to test if clip recording has been launched
        /// </summary>
        bool isClipRecording();
        /// <summary>
        /// tell if file recording is supported
        /// </summary>
        bool isClipSupported();

        /// <summary>
        /// generate a new filename and start record
        /// </summary>
        bool ClipRecord();

        /// <summary>
        /// stop recording the clip and close the file.
        /// </summary>
        bool ClipStop();

        /// <summary>
        /// Open recording Blackbox game board.  The still game board record setting has been already configured with a call to StillModify.
        /// </summary>
        /// 
        bool BlackBoxOpen();

        /// <summary>
        /// Close recording Blackbox game board
        /// </summary>
        /// <returns>true if ok</returns>
        bool BlackBoxClose();
        /// <summary>
        /// utility to test if Blackbox record game board is open
        /// </summary>
        bool isBlackBoxOpen();
        /// <summary>
        /// utility to test if Blackbox recording has been launched
        /// </summary>
        bool isBlackBoxRecording();
        /// <summary>
        /// tell if file recording is supported
        /// </summary>
        bool isBlackBoxSupported();

        /// <summary>
        /// generate a new filename and start record
        /// </summary>
        bool BlackBoxRecord();

        /// <summary>
        /// stop recording the Blackbox and close the file.
        /// </summary>
        bool BlackBoxStop();
    }

    /// <summary>
    /// keyData can combine the key code with modifier flags, so Ctrl+S arrives as Keys.Control |
    /// Keys.S. Mask with Keys.KeyCode before comparing against a single key.
    /// </summary>
    public delegate bool KeyStrokeHandler(object sender, Keys keyData);

    /// <summary>
    /// Callback identifiers run from 0 to 19 with no gaps, so they can index a 20-entry table. A
    /// new code should take 20 to keep that true.
    /// </summary>
    struct PelnoVoEncoderCallback
    {
        /// <summary>
        /// Zero is also default(int), so an uninitialised callback code reads as ASYNC_OPEN.
        /// </summary>
        public const int MP4_CALLBACK_ASYNC_OPEN = 0;
        public const int MP4_CALLBACK_TIMECODE = 1;
        public const int MP4_CALLBACK_NETWORKLOSS = 2;
        public const int MP4_CALLBACK_VIDEOLOSS = 3;
        public const int MP4_CALLBACK_VIDEORECOVERY = 4;
        public const int MP4_CALLBACK_IMAGE = 5;
        public const int MP4_CALLBACK_MOTION = 6;
        public const int MP4_CALLBACK_DIGITALINPUT = 7;
        public const int MP4_CALLBACK_RESOLUTION = 8;
        /// <summary>
        /// END comes before START numerically (9 before 10, and 11 before 12), so numeric order
        /// does not follow event order. Match these codes by equality, not by range.
        /// </summary>
        public const int MP4_CALLBACK_RECORDEND = 9;
        public const int MP4_CALLBACK_RECORDSTART = 10;
        public const int MP4_CALLBACK_SCHEDULEEND = 11;
        public const int MP4_CALLBACK_SCHEDULESTART = 12;
        public const int MP4_CALLBACK_RECORDPROGRESS = 13;
        /// <summary>
        /// Clip notifications form the block 14 to 19. The range test 14 &lt;= code &lt;= 19
        /// selects them only while no other code is placed inside it.
        /// </summary>
        public const int MP4_CALLBACK_CLIPSTART = 14;
        public const int MP4_CALLBACK_CLIPPROGRESS = 15;
        public const int MP4_CALLBACK_CLIPEND = 16;
        public const int MP4_CALLBACK_CLIPDATARECEIVED = 17;
        public const int MP4_CALLBACK_CLIPMAXDURATION = 18;
        public const int MP4_CALLBACK_CLIPERROR = 19;
    }

    /// <summary>
    /// Codes are grouped by their upper byte: 0x00 for open and connect failures (1 to 6), 0x01 for
    /// open state, 0x02 for record state and 0x10 for unsupported features. For example,
    /// E_ALREADYRECORDING is 0x0201, and 0x0201 &gt;&gt; 8 = 2 puts it in the record group.
    /// </summary>
    struct PelnoVoEncoderErrorCode
    {
        /// <summary>
        /// Zero means no error. getErrorCode documents 0 for no error, and previewRedraw documents
        /// E_SUCCESS on success.
        /// </summary>
        public const int E_SUCCESS = 0;
        public const int E_NOHANDLE = 1;
        public const int E_OPENINTERFACE = 2;
        public const int E_CONNECT = 3;
        public const int E_STREAMSTART = 4;
        /// <summary>
        /// This is not the same number as MP4_CALLBACK_VIDEOLOSS (3). The callback and error sets
        /// share names but not values, so never mix the two.
        /// </summary>
        public const int E_VIDEOLOSS = 5;
        public const int E_INITFAILED = 6;
        /// <summary>
        /// 0x0100 is 256, so the state codes never overlap the low failure codes 1 to 6.
        /// </summary>
        public const int E_NOTOPEN = 0x0100;
        public const int E_ALREADYOPEN = 0x0101;
        public const int E_RECORD_FAILED = 0x0200;
        public const int E_ALREADYRECORDING = 0x0201;
        public const int E_NOTRECORDING = 0x0202;
        public const int E_UNSUPPORTED = 0x1000;
        public const int E_NOPREVIEW = 0x1001;
        /// <summary>
        /// As an int, 0xFFFF is 65535, not -1, so a test for negative codes never catches it.
        /// Compare against E_UNKNOWN directly.
        /// </summary>
        public const int E_UNKNOWN = 0xFFFF;
    
    }

    /// <summary>
    /// Compare versions as integers, major first, then minor, then build. 2.10.0 is newer than
    /// 2.9.5 because 10 &gt; 9, even though the text "2.10" sorts before "2.9".
    /// default(PelnoVoEncoder_versionInfo) is 0.0.0.
    /// </summary>
    public struct PelnoVoEncoder_versionInfo
    {
        public int major;
        public int minor;
        public int build;
    }

    /// <summary>
    /// As a struct, assigning or passing it copies every field, so setting a field on a copy leaves
    /// the caller's value unchanged. In default(PelnoVoLicenseInfo) every String is null and both
    /// flags are false, so an unfilled value reads as not licensed.
    /// </summary>
    public struct PelnoVoLicenseInfo
    {
        public String licDrive;
        public String licenseFile;

        public String serialNumber;
        public String productName;
        public String productFeature;
        public String productRevision;
        public String productLicenseType;
        public String productSerial;
        public String productKey;
        /// <summary>
        /// The expiry date is stored as text and this type fixes no format, so parse it before
        /// comparing dates rather than comparing strings.
        /// </summary>
        public String productExpiryDate;
        public String productEncoderList;
        /// <summary>
        /// The two flags are independent: productIsAuthority does not imply productIsLicensed here,
        /// and both default to false.
        /// </summary>
        public bool productIsLicensed;
        public bool productIsAuthority;
    }

}
