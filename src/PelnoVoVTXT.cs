/*
 * Drives a text overlay through the native vtxtsdk.dll and keeps the SDK handle and overlay
 * geometry in instance fields. Open parses a COM or tcp path, opens the SDK, registers a window
 * callback if one was supplied, reads the firmware strings and the status of overlay 1, and then
 * clears that overlay. Cls, QueueCls and WriteLine do nothing unless Open succeeded, and WriteLine
 * pads using the overlay width that Open cached. Shutdown closes the handle and the SDK, and the
 * finalizer calls it when the object was left open.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace PelnoVo {
  public class PelnoVoVTXT {
    private int m_appHandle;
    private int m_callbackMsgID;
    /// <summary>
    /// Native handle returned by vtxt_openNoQuery; 0 means not open, and it is reset to 0 on the
    /// 999 failure result and in Shutdown.
    /// </summary>
    private int m_hSdk;
    public int m_errorNo;
    public string m_errorMessage = "";

    /// <summary>
    /// Set only at the end of a successful Open and cleared by Shutdown; together with a non-zero
    /// m_hSdk it is the "open" test the other methods use.
    /// </summary>
    private bool m_initialised;
    private string m_devicePath;
    private VTXTDEVICETYPE m_deviceType;
    /// <summary>
    /// Port number text cut from the path, for example "3" from "COM3:", and later passed to
    /// Convert.ToInt32.
    /// </summary>
    private string m_device;
    private string m_device_firmware;
    private string m_device_info;

    /// <summary>
    /// Geometry first taken from the Open arguments, then replaced by the status reported for
    /// overlay 1; m_overlay_width limits WriteLine.
    /// </summary>
    private int m_overlay_nChannels;
    private int m_overlay_videoSystem;
    private int m_overlay_width;
    private int m_overlay_height;
    private int m_overlay_x;
    private int m_overlay_y;

    public string firmware {
      get { return m_device_firmware; }
    }
    public string devinfo {
      get { return m_device_info; }
    }

    public PelnoVoVTXT() {
      m_devicePath = "";
      m_deviceType = VTXTDEVICETYPE.VTXTDEVICE_UNKNOWN;
      m_device_firmware = "";
      m_device_info = "";
      m_appHandle = 0;
      m_callbackMsgID = 0;
      m_hSdk = 0;
    }

    /// <summary>
    /// Both values must be non-zero for Open to register the callback.
    /// </summary>
    public PelnoVoVTXT(int appHandle, int msgID) {
      m_device_firmware = "";
      m_device_info = "";
      m_devicePath = "";
      m_deviceType = VTXTDEVICETYPE.VTXTDEVICE_UNKNOWN;
      m_appHandle = appHandle;
      m_callbackMsgID = msgID;
      m_hSdk = 0;
    }

    public bool Open(string a_devicePath) {
      return Open(a_devicePath, 0, 0);
    }

    /// <summary>
    /// A width or height of 0 keeps the earlier field value (0 on a new instance) as the size
    /// requested from vtxt_openNoQuery.
    /// </summary>
    public bool Open(string a_devicePath, int a_width, int a_height) {
      if (a_width != 0)
        m_overlay_width = a_width;
      if (a_height != 0)
        m_overlay_height = a_height;
      m_devicePath = a_devicePath;
      // Case-insensitive prefix test (ignoreCase true, null culture means the current culture), so
      // "com3:" also matches.
      if (m_devicePath.StartsWith("COM", true, null)) {
        m_deviceType = VTXTDEVICETYPE.VTXTDEVICE_COM;
        try {
          // "COM3:" gives index 4 and Substring(3, 1) = "3"; "COM3" has no colon, so the length is
          // -4, Substring throws and the catch takes everything after "COM".
          int i = m_devicePath.IndexOf(':');
          m_device = m_devicePath.Substring(3, i - 3);
        } catch {
          m_device = m_devicePath.Substring(3);
        }
      } else if (m_devicePath.StartsWith("tcp", true, null)) {
        m_deviceType = VTXTDEVICETYPE.VTXTDEVICE_TCP;
        // Drops the first four characters, the "tcp" prefix and one separator; the value is
        // replaced below in any case.
        m_devicePath = m_devicePath.Substring(4);
      }

      // Load SDK
      if (m_deviceType == VTXTDEVICETYPE.VTXTDEVICE_COM) {
        // Convert.ToInt32 throws for a non-numeric port such as "COMx", and that exception reaches
        // the caller; a 0 handle fails without setting m_errorMessage.
        if ((m_hSdk = vtxt_openNoQuery(Convert.ToInt32(m_device), m_overlay_width, m_overlay_height)) == 0) {
          return false;
        }
      } else if (m_deviceType == VTXTDEVICETYPE.VTXTDEVICE_TCP) { // currently, vtxtsdk does not support TCP
        // Any tcp path is redirected to serial port 1 and rewritten as a COM device, so the error
        // text and Shutdown treat it as COM.
        m_deviceType = VTXTDEVICETYPE.VTXTDEVICE_COM;
        m_devicePath = "COM1:"; m_device = "1";
        if ((m_hSdk = vtxt_openNoQuery(Convert.ToInt32(m_device), m_overlay_width, m_overlay_height)) == 0) {
          return false;
        }
      } else {
        // A path with neither prefix fails here, leaving the handle at 0 and the error message
        // unchanged.
        return false;
      }

      // 999 is treated as a failed open, separate from 0; clearing the handle keeps isOpen false.
      if (m_hSdk == 999) {
        m_hSdk = 0;
        m_errorMessage = "Unable to open Device(" + m_devicePath + ") [" + m_device + "].";
        return false;
      }

      // setup Callback handler, only if external application requests it
      if (m_appHandle != 0 && m_callbackMsgID != 0)
        vtxt_set_callback(m_appHandle, m_callbackMsgID);

      // Set before the status queries, so from here on Open returns true whatever those queries
      // return.
      m_initialised = true;
      vtxtsdk_status_t status = new vtxtsdk_status_t();
      // Only a result of 1 is accepted; otherwise firmware and devinfo keep their previous values
      // ("" on a new instance).
      if (vtxt_get_status(m_hSdk, ref status) == 1) {
        StringBuilder sb1 = new StringBuilder(128);
        StringBuilder sb2 = new StringBuilder(128);
        unsafe {
          // Reads a NUL-terminated byte string of at most 128 bytes and widens each byte straight
          // to a char, with no code-page conversion.
          for (int i = 0; i < 128; i++) {
            if (status.fw_master[i] == 0)
              break;
            sb1.Append((char)status.fw_master[i]);
          }
          m_device_firmware = sb1.ToString();
          for (int i = 0; i < 128; i++) {
            if (status.fw_slave[i] == 0)
              break;
            sb2.Append((char)status.fw_slave[i]);
          }
          m_device_info = sb2.ToString();
          // This channel count is overwritten below by the overlay status.
          m_overlay_nChannels = status.nChannel;
          m_overlay_videoSystem = status.videoSystem;
        }
      }
      vtxtsdk_overlayStatus_t os = new vtxtsdk_overlayStatus_t();
      // The return value is not checked, so the cached geometry is whatever the struct holds
      // afterwards, all zeros if the SDK leaves it untouched.
      vtxt_get_overlayStatus(m_hSdk, 1, ref os);
      m_overlay_height = os.height;
      m_overlay_width = os.width;
      m_overlay_nChannels = os.channel;
      m_overlay_x = os.cursorX;
      m_overlay_y = os.cursorY;

      // Init overlay0
      vtxt_raw_cls(m_hSdk, 1);
      return true;
    }

    /// <summary>
    /// Entry points of vtxtsdk.dll; the int sdkHandle parameters take the value kept in m_hSdk, and
    /// the structs are passed by reference with the packed layouts declared below.
    /// </summary>
    [DllImport("vtxtsdk.dll")]
    private static extern int vtxt_get_status(int sdkHandle, ref vtxtsdk_status_t status);
    [DllImport("vtxtsdk.dll")]
    private static extern int vtxt_get_overlayData(int sdkHandle, int overlayID, ref vtxtsdk_overlay_t pOverlay);
    [DllImport("vtxtsdk.dll")]
    private static extern int vtxt_set_overlayData(int sdkHandle, int overlayID, ref vtxtsdk_overlay_t pOverlay);
    [DllImport("vtxtsdk.dll")]
    private static extern string vtxt_version();
    [DllImport("vtxtsdk.dll")]
    private static extern bool vtxt_set_callback(int winHandle, int winEvent);
    [DllImport("vtxtsdk.dll")]
    private static extern bool vtxt_svr_setCallback(int winHandle, int winEvent);
    [DllImport("vtxtsdk.dll")]
    private static extern int vtxt_shutdown();
    [DllImport("vtxtsdk.dll")]
    private static extern int vtxt_open(int port);
    [DllImport("vtxtsdk.dll")]
    private static extern int vtxt_openEx(int port, int ovlWidth, int ovlHeight);
    [DllImport("vtxtsdk.dll")]
    private static extern int vtxt_openNoQuery(int port, int ovlWidth, int ovlHeight);
    [DllImport("vtxtsdk.dll")]
    private static extern int vtxt_close(int sdkHandle);
    [DllImport("vtxtsdk.dll")]
    private static extern int vtxt_svr_open(int port);
    [DllImport("vtxtsdk.dll")]
    private static extern int vtxt_svr_openEx(int SerialPort, int svrMode, int nChannel, string FWmaster, string FWslave, int videoSystem, int oWidth, int oHeight);
    [DllImport("vtxtsdk.dll")]
    private static extern int vtxt_svr_close(int sdkHandle);
    [DllImport("vtxtsdk.dll")]
    private static extern string vtxt_get_ioSummary(int sdkHandle);
    [DllImport("vtxtsdk.dll")]
    private static extern string vtxt_get_ioMessage(int sdkHandle, int lParam);
    [DllImport("vtxtsdk.dll")]
    private static extern int vtxt_svr_peekIOB(int sdkHandle, StringBuilder pString, int maxChars);
    [DllImport("vtxtsdk.dll")]
    private static extern int vtxt_svr_readIOB(int sdkHandle, StringBuilder pString, int maxChars);
    [DllImport("vtxtsdk.dll")]
    private static extern int vtxt_svr_peekCTL(int sdkHandle, StringBuilder pString, int maxChars);
    [DllImport("vtxtsdk.dll")]
    private static extern int vtxt_svr_readCTL(int sdkHandle, StringBuilder pString, int maxChars);
    [DllImport("vtxtsdk.dll")]
    private static extern int vtxt_svr_peekCMD(int sdkHandle, StringBuilder pString, int maxChars);
    [DllImport("vtxtsdk.dll")]
    private static extern int vtxt_svr_readCMD(int sdkHandle, StringBuilder pString, int maxChars);
    [DllImport("vtxtsdk.dll")]
    private static extern int vtxt_svr_write(int sdkHandle, string pString, int nChar);
    [DllImport("vtxtsdk.dll")]
    private static extern string vtxt_get_serial(int sdkHandle);
    [DllImport("vtxtsdk.dll")]
    private static extern int vtxt_set_serial(int sdkHandle, string pSerial);
    [DllImport("vtxtsdk.dll")]
    private static extern int vtxt_set_status(int sdkHandle, ref vtxtsdk_status_t status);
    [DllImport("vtxtsdk.dll")]
    private static extern int vtxt_get_overlayStatus(int sdkHandle, int overlayID, ref vtxtsdk_overlayStatus_t status);
    [DllImport("vtxtsdk.dll")]
    private static extern int vtxt_raw_write(int sdkHandle, int overlayID, int cursorX, int cursorY, string msg);
    [DllImport("vtxtsdk.dll")]
    private static extern int vtxt_raw_writeXY(int sdkHandle, int overlayID, int cursorX, int cursorY, string msg);
    [DllImport("vtxtsdk.dll")]
    private static extern int vtxt_raw_cls(int sdkHandle, int overlayID);
    [DllImport("vtxtsdk.dll")]
    private static extern int vtxt_writeXY(int sdkHandle, int overlayID, int cursorX, int cursorY, string msg);
    [DllImport("vtxtsdk.dll")]
    private static extern int vtxt_cls(int sdkHandle, int overlayID);
    [DllImport("vtxtsdk.dll")]
    private static extern int vtxt_serial_open(int port);
    [DllImport("vtxtsdk.dll")]
    private static extern int vtxt_serial_write(int handle, string data, int nchars);
    [DllImport("vtxtsdk.dll")]
    private static extern int vtxt_serial_SetDTR(int port, int bSet);
    [DllImport("vtxtsdk.dll")]
    private static extern int vtxt_serial_SetRTS(int port, int bSet);
    [DllImport("vtxtsdk.dll")]
    private static extern int vtxt_serial_close(int port);
    [DllImport("vtxtsdk.dll")]
    private static extern int vtxt_setclipboard(int hWnd, string NewText);

    public bool isOpen() {
      if (m_initialised && (m_hSdk != 0)) {
        return true;
      }
      return false;
    }
    /// <summary>
    /// Only the COM type is handled, and every successful Open ends as COM because tcp paths are
    /// redirected; the handle is closed before the global vtxt_shutdown.
    /// </summary>
    public void Shutdown() {
      if (m_initialised) {
        switch (m_deviceType) {
          case VTXTDEVICETYPE.VTXTDEVICE_COM:
            if (m_hSdk != 0) {
              vtxt_close(m_hSdk);
              vtxt_shutdown();
              m_hSdk = 0;
            }
            m_initialised = false;
            break;
        }
      }
    }
    /// <summary>
    /// Runs on the finalizer thread, so native close calls happen at collection time if Shutdown
    /// was not called earlier.
    /// </summary>
    ~PelnoVoVTXT() {
      if (m_initialised) {
        Shutdown();
      }
    }

    /// <summary>
    /// The values are stored even when the device is closed, so a later Open registers them; false
    /// only means nothing was registered yet.
    /// </summary>
    public bool SetCallback(int hWnd, int msgID) {
      m_appHandle = hWnd;
      m_callbackMsgID = msgID;
      if (m_initialised && (m_hSdk != 0)) {
        vtxt_set_callback(m_appHandle, m_callbackMsgID);
        return true;
      }
      return false;
    }

    /// <summary>
    /// Uses vtxt_cls rather than the vtxt_raw_cls that Cls uses, and reports true even when the
    /// device is not open.
    /// </summary>
    public bool QueueCls() {
      if (m_initialised && (m_hSdk != 0)) {
        vtxt_cls(m_hSdk, 1);
      }
      return true;
    }

    /// <summary>
    /// Clearing a single position of the (36*16)converter clean feed is not supported.
    /// </summary>
    /// <param name="x">Horizontal position to clear, position 1,1</param>
    /// <param name="y">Vertical position to clear</param>
    /// <returns>always false</returns>
    public bool ClearLine(int x, int y) {
      return false;
    }
    /// <summary>
    /// Has no open check; it asks overlay 1 for its cursor on the current handle and always returns
    /// true.
    /// </summary>
    public bool GetPosition(ref int a_x, ref int a_y) {
      vtxtsdk_overlayStatus_t os = new vtxtsdk_overlayStatus_t();
      vtxt_get_overlayStatus(m_hSdk, 1, ref os);
      a_x = os.cursorX;
      a_y = os.cursorY;
      return true;
    }
    /// <summary>
    /// Writes a string to the (36*16) converter for the specified vertical line on the clean feed. 
    /// 'clearLineBeforeWrite' if true clears to the end of the line.
    /// </summary>
    /// <param name="x"></param>
    /// <param name="y"></param>
    /// <param name="buffer"></param>
    /// <param name="startIndex"></param>
    /// <param name="numberCharacters"></param>
    /// <param name="clearLineBeforeWrite"></param>
    /// <returns></returns>
    public bool WriteLine(int x, int y, string buffer, int startIndex, int numberCharacters, bool clearLineBeforeWrite) {
      if (!(m_initialised && (m_hSdk != 0))) {
        return false;
      }
      // With width 36, x = 5 and 10 characters: 5 spaces at column 0, the text at columns 5 to 14,
      // then 36 - 15 = 21 spaces from column 15, so the whole row is rewritten.
      if (clearLineBeforeWrite) {
        string empty = null;
        if (x > 0) {
          empty = new string(' ', x);
          // Blanks the columns before x; for x = 0 nothing is written here.
          vtxt_raw_writeXY(m_hSdk, 1, 0, y, empty);
        }
        vtxt_raw_writeXY(m_hSdk, 1, x, y, buffer.Substring(startIndex, numberCharacters));
        // Can be zero or negative when the text reaches or passes the cached width, and then no
        // trailing padding is written.
        int amount = (m_overlay_width - (x + numberCharacters));
        if (amount > 0) {
          empty = new string(' ', amount);
          vtxt_raw_writeXY(m_hSdk, 1, x + numberCharacters, y, empty);
        }
      }
      else {
        // Skips a start column at or beyond the cached width; text that starts inside is passed on
        // without being cut to the width.
        if (x < m_overlay_width) {
          vtxt_raw_writeXY(m_hSdk, 1, x, y, buffer.Substring(startIndex, numberCharacters));
        }
      }
      return true;
    }
    public bool WriteLine(int x, int y, string buffer, bool clearLineBeforeWrite) {
      // Writes the whole string from index 0.
      return WriteLine(x, y, buffer, 0, buffer.Length, clearLineBeforeWrite);
    }
    public bool WriteCharacter(int x, int y, char charBuffer, bool clearBeforeWrite) {
      // Sends the character as a one-character string through the same path, so clearBeforeWrite
      // blanks the whole row around it.
      return WriteLine(x, y, Convert.ToString(charBuffer), 0, 1, clearBeforeWrite);
    }

    /// <summary>
    /// Clears overlay 1 with the raw call, the same call Open ends with.
    /// </summary>
    public bool Cls() {
      if (m_initialised && (m_hSdk != 0)) {
        vtxt_raw_cls(m_hSdk, 1);
        return true;
      }
      return false;
    }

    /// <summary>
    /// A fixed char buffer holds 2-byte UTF-16 units whatever CharSet says, so it takes 160 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    unsafe struct clipboard_string_t {
      public fixed char chr[80];
    }; // UNICODE WCHAR;

    /// <summary>
    /// Pack = 1 keeps the native layout: a 4-byte flag and then two 80-byte rows, 164 bytes in all.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    unsafe private struct vtxtsdk_line_t {
      public int dirty;
      public fixed byte active[80];
      public fixed byte pending[80];
    }; // Update for 80 char

    /// <summary>
    /// Five packed ints, 20 bytes, filled by vtxt_get_overlayStatus; Open and GetPosition read it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct vtxtsdk_overlayStatus_t {
      public int channel;
      public int width;
      public int height;
      public int cursorX;
      public int cursorY;
    }

    /// <summary>
    /// Header of five ints followed by the frame buffer, laid out with no padding for
    /// vtxt_get_overlayData and vtxt_set_overlayData.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    unsafe struct vtxtsdk_overlay_t {
      public int channel;				/* Channle No. */
      public int width;				/* OSD Width	*/
      public int height;				/* OSD Height	*/
      public int cursorX;				/* Cursor X	*/
      public int cursorY;				/* Cursor Y	*/
      public fixed byte fb[128 * 16 * 2];		/* width*height*2byte */
    };

    /// <summary>
    /// A 4-byte flag plus a 4092-byte row block, 4096 bytes in all.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    private unsafe struct vtxtsdk_page_t {
      public int dirty;
      public fixed byte row[4092];
    };

    /// <summary>
    /// Two 128-byte NUL-terminated firmware strings and then two ints, 264 bytes packed; Open
    /// decodes it after vtxt_get_status returns 1.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    private unsafe struct vtxtsdk_status_t {
      public fixed byte	fw_master[128]; // e.g., "MU14501181482"
      public fixed byte fw_slave[128];  // e.g., "SL14529041455"
      public int nChannel;
      public int videoSystem;
    };
  }
}
