using System;
using System.IO;
using System.Windows.Forms;
using System.Xml;

namespace PelnoVo
{
	/// <summary>
	/// The overlay class supplies an interface with which the user can write 
	/// message/vfd data to VFD-OSD displays.
	/// </summary>
	public class overlay
	{
		// internal instance of the low level PelnoVoVTXT control.
		private PelnoVoVTXT ix_sdk;
		// internal instance of the emulated native overlay manager window.
		private overlayManager iw_OverlayManager;
		/// <summary>
		/// The same message id is given to the manager window and to the device callback
		/// registration.
		/// </summary>
		private int il_msgID=WINPROC.WM_USER;
		
		// internal variables
		// flag variables
		private bool ib_isOpen;  // the overlay manager & device are open
		private bool ib_isLoaded;    // loadConfig is successfull if true

		/// <summary>
		/// Tics left before auto clear. showEvent reads it as time elapsed since the event was
		/// shown.
		/// </summary>
		private int ii_autoClearTicRemaining;
		/// <summary>
		/// Tics until the next forced full redraw. The first one comes 5 tics after tics start
		/// arriving.
		/// </summary>
		private int il_refreshTic=5;
		private bool ib_enableAutoRefresh=true;
		/// <summary>
		/// Tics between forced full redraws after the first.
		/// </summary>
		private int il_refreshInterval = 60;
		
		private string m_currentFilename;
		
		// simple attributes
		private string m_overlayDevice; 
		private bool m_overlayEnable;
		private bool m_clsOnClose;
		private bool m_templateAutoLoad;
		private string m_templatePath;
		private int m_overlayWidth=52;
		private int m_overlayHeight=19;
		private bool m_labelEnable; 
		private string m_label;
		private int m_labelX;
		private int m_labelY;
		private string m_labelAlign;
		/// <summary>
		/// The m_last_* fields record the span last written for each segment, so it can be blanked
		/// when the text moves, shrinks or is disabled. A length of 0 means nothing is on screen.
		/// </summary>
		private int m_last_labelX;
		private int m_last_labelY;
		private int m_last_labelLen;
		private string m_lastLabel;
		
		// date time variables
		private bool m_datetimeEnable;
		private bool m_datetimeUseSTD;
		private string m_datetimeFormat;
		private int m_datetimeX;
		private int m_datetimeY;
		private string m_datetimeAlign;
		private int m_last_timeX;
		private int m_last_timeY;
		private int m_last_timeLen;
		
		// event variables
		private bool m_eventEnable;
		private string m_event;
		/// <summary>
		/// The event and comment queued by showEvent, promoted when the countdown reaches 0.
		/// </summary>
		private string m_eventPending;
		private int m_eventX;
		private int m_eventY;
		private string m_eventAlign;
		private int m_last_eventX;
		private int m_last_eventY;
		private int m_last_eventLen;
		private string m_lastEvent;
		
		// comment variables
		private bool m_commentEnable;
		private string m_comment;
		private string m_commentPending;
		private int m_commentX;
		private int m_commentY;
		private string m_commentAlign;
		private int m_commentMaxWidth;
		private int m_last_commentX;
		private int m_last_commentY;
		private int m_last_commentLen;
		private string m_lastComment;
		
		//misc variables
		private bool m_autoclearEnable;
		private int m_autoclearTimeout;
		
		/// <summary>
		/// The overlay class supplies an interface with which the user can write message/vfd data to VFD-OSD displays.
		/// </summary>
		public overlay()
		{
			m_currentFilename="";
			m_autoclearEnable=true;
            m_datetimeUseSTD = true;
            m_overlayDevice = "COM1:";
            m_templatePath = "template.ovl";
            m_label = "** LABEL **";
            m_labelAlign = "LEFT";
			m_datetimeFormat = "dd/MM/yyyy HH:mm:ss.fff";
			m_datetimeAlign = "LEFT";
			m_event = "** EVENT **";
			m_eventPending="";
			m_eventAlign = "LEFT";
			m_comment = "** COMMENT **";
			m_commentPending="";
			m_commentAlign = "LEFT";
			m_clsOnClose = true;
		}
		/// <summary>
		/// The overlay class supplies an interface with which the user can write message/vfd data to VFD-OSD displays.
		/// </summary>
		///	<param name="a_filename">The pathname of the configuration file for the overlay.
		///	<para>The overlay configuration file name can usually be left empty ie. ''
		/// since the default library configuration file is used.</para>
		///</param>
		public overlay(string a_filename)
		{
			m_currentFilename = a_filename;
			m_autoclearEnable=true;
            m_datetimeUseSTD = true;
            m_overlayDevice = "COM1:";
            m_templatePath = "template.ovl";
            m_label = "** LABEL **";
            m_labelAlign = "LEFT";
			m_datetimeFormat = "dd/MM/yyyy HH:mm:ss.fff";
			m_datetimeAlign = "LEFT";
			m_event = "** EVENT **";
			m_eventAlign = "LEFT";
			m_comment = "** COMMENT **";
			m_commentAlign = "LEFT";
			m_eventPending="";
			m_commentPending="";
			// load opens the overlay itself when the file enables it, and the call below then
			// returns false and changes nothing. Unlike the parameterless constructor, this one
			// leaves m_clsOnClose false unless the file sets it.
			load (m_currentFilename);
			if (m_overlayEnable)
			cf_openOverlay ();
		}//new
		
		/// <summary>
		/// Releases the device if the overlay is still open. The screen is not cleared here.
		/// </summary>
		~overlay ()
		{
			cf_closeOverlay ();
		}

		
		/// <summary>
		/// Display an event and comment, with a timeout.
		/// <para>This method tests whether the current event is pending with
		/// less than 2 seconds to go, and queues the new event in this case.</para> 
		/// <para>This allows current event and comments to be seen!</para>
		/// </summary>
		///	<param name="aEvent">The event</param>
		///	<param name="aComment">The comment</param>
		public void showEvent (string aEvent, string aComment)
		{
			// Events are queued only while auto clear is on and an event is showing. Otherwise the
			// new text replaces the old one at once.
			if (m_autoclearEnable)
			if (m_event != "")
			{
				// Despite its name, this is the number of tics since the current event was shown,
				// because the counter counts down from m_autoclearTimeout. With a timeout of 20, a
				// second call straight after the first sees 20 - 19 = 1 and is queued, since the
				// first call already spent one tic.
				int secsRemaining = m_autoclearTimeout - ii_autoClearTicRemaining;
				if (secsRemaining < 2) // displayed for less than 2 seconds
				{
					// The current event stays for two more tics. Then the tic path promotes the
					// pending pair and restarts the full timeout. A further call in that window
					// overwrites the pending pair, so only the latest queued event survives. With
					// a timeout below 2, every event shown over a non-empty one is queued this
					// way.
					ii_autoClearTicRemaining = 2;
					m_eventPending = aEvent;
					// A commentMaxWidth of 0 means no limit. Otherwise a longer comment keeps its
					// first commentMaxWidth characters, so 25 characters with a limit of 20 keep
					// 20. aComment must not be null, because its Length is read.
					m_commentPending = aComment.Length > m_commentMaxWidth && m_commentMaxWidth !=0 ? aComment.Substring (0,m_commentMaxWidth) : aComment;
					return;
				}
			}
			
			m_event = aEvent;
			m_comment = aComment.Length > m_commentMaxWidth && m_commentMaxWidth !=0 ? aComment.Substring (0,m_commentMaxWidth) : aComment;
			ii_autoClearTicRemaining = m_autoclearTimeout;
			// The empty subsystem runs the full tic path, so this call also decrements the counter
			// just set and rewrites the date and time.
			cf_overlayUpdateEx ("");
		}
		
		/// <summary>
		/// Opens the overlay based on the object's current configuration variables..
		/// </summary>		
		private  bool cf_openOverlay ()
		{
			// Opening an overlay that is already open returns false and changes nothing, so
			// callers close it first when they need a reopen.
			if (! ib_isOpen)
			{
				// The manager window is created before the device is opened, because its handle is
				// registered with the device below.
				iw_OverlayManager = new overlayManager (il_msgID);
				ix_sdk = new PelnoVoVTXT ();
				OverlayManagerCallback OvrMgrCallback = new OverlayManagerCallback (overlayManagerCallback);
				iw_OverlayManager.setCallback (OvrMgrCallback);
				iw_OverlayManager.Initialise (this, ref ix_sdk);
				// The device is opened with the width and height in force now. Changing them later
				// takes a close and reopen.
				bool openOK =  ix_sdk.Open (overlayDevice, m_overlayWidth, m_overlayHeight); 
				if (openOK)
				{
					// Registers the manager window handle and il_msgID with the device; the
					// manager was given overlayManagerCallback above.
					ix_sdk.SetCallback ((int)iw_OverlayManager.Handle, il_msgID);
					System.Threading.Thread.Sleep(500);
					// This must be set before the template load and refresh, because cls and
					// writeLine do nothing while ib_isOpen is false.
					ib_isOpen = true;
					if (m_templateAutoLoad)
					loadOverlayText (m_templatePath);
					// Forces label, event and comment to be drawn on the next tic, over the
					// template.
					refresh ();
					return true;
				}

				// On failure both objects are shut down and ib_isOpen stays false, so a later call
				// builds new ones.
				ix_sdk.SetCallback ((int)iw_OverlayManager.Handle, il_msgID);
				iw_OverlayManager.Shutdown (false);
				ix_sdk.Shutdown ();
				return false;
			}
			return false;
		}
		
		/// <summary>
		/// Closes the overlay if it's open
		/// </summary>
		private bool cf_closeOverlay ()
		{
			if (ib_isOpen)
			{
				iw_OverlayManager.Shutdown (false);
				ix_sdk.Shutdown ();
				ib_isOpen = false;
				iw_OverlayManager = null;
				ix_sdk = null;
			}
			// Always returns false, whether or not anything was closed.
			return false;
		}
		
		/// <summary>
		/// Query the overlay status.
		/// </summary>		
		public bool isOverlayOpen ()
		{
			return ib_isOpen;
		}
		
		/// <summary>
		/// Query the overlay status.
		/// </summary>		
		public string getOverlayStatus ()
		{
			if (ib_isOpen) return "open"; else return "closed";
		}

		/// <summary>
		/// Load the overlay definitions using the current filename.
		/// </summary>		
		public void load ()
		{
			if (m_currentFilename != "")
			load (m_currentFilename);
		}
		
		/// <summary>
		/// Load the overlay definitions from an XML configuration file.
		/// </summary>
		public bool load (string fileName)
		{
			// Only the first file loaded becomes the current filename. Later loads of other files
			// leave it, so save() and relative template paths keep using the first file's
			// directory.
			if (m_currentFilename=="") m_currentFilename = fileName;
			XmlDocument doc = new XmlDocument ();
			// load the config xml file ...
			try
			{
				// A missing or malformed file returns false and leaves every setting and the open
				// state as they were.
				doc.Load (fileName);
				ib_isLoaded = true;
			} catch
			{
				ib_isLoaded = false;
				return false;
			}
			
			// The overlay is closed before the new settings apply, so device, width and height
			// take effect on the reopen at the end.
			if (ib_isOpen) cf_closeOverlay ();
			
			// This is reset before parsing, so a file without templatePath falls back to this
			// path. Other settings keep their previous values when their element is absent.
			m_templatePath = "C:\\PelnoVoOWTemplate.ovl";
			XmlNodeList nodes;
			// do OverlayConfig node
			nodes = doc.GetElementsByTagName ("OverlayConfig");
			// GetElementsByTagName matches OverlayConfig at any depth. Several such elements are
			// applied in document order, and later values win. Unknown child elements are ignored.
			for (int i=0; i < nodes.Count; i++)
			{
				foreach (XmlNode node in nodes[i].ChildNodes)
				{
					// parser overlayConfig.overlayDevice ...
					switch (node.Name)
					{
						case "overlayDevice":
							// An empty element, with no text child, sets the default in its else
							// branch. That default is mostly false, 0 or "", but COM1: for the
							// device and true for clsOnClose and autoclearEnable. It is 20 for
							// commentMaxWidth and autoclearTimeout, and LEFT for the alignments.
							if (node.FirstChild == null)
							m_overlayDevice = "COM1:";
							else
							m_overlayDevice = Convert.ToString (node.FirstChild.Value);
						break;
						case "overlayHeight":
							// Convert.ToInt32 and Convert.ToBoolean throw on text they cannot
							// parse. The exception leaves load with the overlay closed and the
							// remaining settings unapplied. Boolean text must be True or False, in
							// any case.
							if (node.FirstChild != null)
							m_overlayHeight = Convert.ToInt32 (node.FirstChild.Value);
							else
							m_overlayHeight = 0;
						break;
						case "overlayWidth":
							if (node.FirstChild != null)
							m_overlayWidth = Convert.ToInt32 (node.FirstChild.Value);
							else
							m_overlayWidth = 0;
						break;
						case "overlayEnable":
							if (node.FirstChild != null)
							m_overlayEnable = Convert.ToBoolean (node.FirstChild.Value);
							else
							m_overlayEnable = false;
						break;

						case "clsOnClose":
							if (node.FirstChild != null)
							m_clsOnClose = Convert.ToBoolean (node.FirstChild.Value);
							else
							m_clsOnClose = true;
						break;

						case "templateAutoLoad":
							if (node.FirstChild != null)
							m_templateAutoLoad = Convert.ToBoolean (node.FirstChild.Value);
							else
							m_templateAutoLoad = false;
						break;
						case "templatePath":
							if (node.FirstChild == null)
							m_templatePath = "C:\\PelnoVoOWTemplate.ovl";
							else
							m_templatePath = Convert.ToString (node.FirstChild.Value);
						break;

						// overlayConfig.datetimeEnable
						case "datetimeEnable":
							if (node.FirstChild != null)
							m_datetimeEnable = Convert.ToBoolean (node.FirstChild.Value);
							else
							m_datetimeEnable = false;
						break;

						// overlayConfig.datetimeUseSTD
						case "datetimeUseSTD":
							if (node.FirstChild != null)
							m_datetimeUseSTD = Convert.ToBoolean (node.FirstChild.Value);
							else
							m_datetimeUseSTD = false;
						break;

						// overlayConfig.datetimeFormat
						case "datetimeFormat":
							if (node.FirstChild != null)
							m_datetimeFormat = Convert.ToString (node.FirstChild.Value);
							else
							m_datetimeFormat = "";
						break;

						// overlayConfig.datetimeX
						case "datetimeX":
							if (node.FirstChild != null)
							m_datetimeX = Convert.ToInt32 (node.FirstChild.Value);
							else
							m_datetimeX = 0;
						break;

						// overlayConfig.datetimeY
						case "datetimeY":
							if (node.FirstChild != null)
							m_datetimeY = Convert.ToInt32 (node.FirstChild.Value);
							else
							m_datetimeY = 0;
						break;

						// overlayConfig.datetimeAlign
						case "datetimeAlign":
							if (node.FirstChild != null)
							m_datetimeAlign = Convert.ToString (node.FirstChild.Value);
							else
							m_datetimeAlign = "LEFT";
						break;

						// overlayConfig.labelEnable
						case "labelEnable":
							if (node.FirstChild != null)
							m_labelEnable = Convert.ToBoolean (node.FirstChild.Value);
							else
							m_labelEnable = false;
						break;

						// overlayConfig.label
						case "label":
							if (node.FirstChild != null)
							m_label = Convert.ToString (node.FirstChild.Value);
							else
							m_label = "";
						break;

						// overlayConfig.labelX
						case "labelX":
							if (node.FirstChild != null)
							m_labelX = Convert.ToInt32 (node.FirstChild.Value);
							else
							m_labelX = 0;
						break;

						// overlayConfig.labelY
						case "labelY":
							if (node.FirstChild != null)
							m_labelY = Convert.ToInt32 (node.FirstChild.Value);
							else
							m_labelY = 0;
						break;

						// overlayConfig.labelAlign
						case "labelAlign":
							if (node.FirstChild != null)
							m_labelAlign = Convert.ToString (node.FirstChild.Value);
							else
							m_labelAlign = "LEFT";
						break;

						// overlayConfig.eventEnable
						case "eventEnable":
							if (node.FirstChild != null)
							m_eventEnable = Convert.ToBoolean (node.FirstChild.Value);
							else
							m_eventEnable = false;
						break;

						// overlayConfig.event
						case "event":
							if (node.FirstChild != null)
							m_event = Convert.ToString (node.FirstChild.Value);
							else
							m_event = "";
						break;

						// overlayConfig.eventX
						case "eventX":
							if (node.FirstChild != null)
							m_eventX = Convert.ToInt32 (node.FirstChild.Value);
							else
							m_eventX = 0;
						break;

						// overlayConfig.eventY
						case "eventY":
							if (node.FirstChild != null)
							m_eventY = Convert.ToInt32 (node.FirstChild.Value);
							else
							m_eventY = 0;
						break;

						// overlayConfig.eventAlign
						case "eventAlign":
							if (node.FirstChild != null)
							m_eventAlign = Convert.ToString (node.FirstChild.Value);
							else
							m_eventAlign = "LEFT";
						break;

						// overlayConfig.commentEnable
						case "commentEnable":
							if (node.FirstChild != null)
							m_commentEnable = Convert.ToBoolean (node.FirstChild.Value);
							else
							m_commentEnable = false;
						break;

						// overlayConfig.comment
						case "comment":
							if (node.FirstChild != null)
							m_comment = Convert.ToString (node.FirstChild.Value);
							else
							m_comment = "";
						break;

						// overlayConfig.commentX
						case "commentX":
							if (node.FirstChild != null)
							m_commentX = Convert.ToInt32 (node.FirstChild.Value);
							else
							m_commentX = 0;
						break;

						// overlayConfig.commentY
						case "commentY":
							if (node.FirstChild != null)
							m_commentY = Convert.ToInt32 (node.FirstChild.Value);
							else
							m_commentY = 0;
						break;

						// overlayConfig.commentAlign
						case "commentAlign":
							if (node.FirstChild != null)
							m_commentAlign = Convert.ToString (node.FirstChild.Value);
							else
							m_commentAlign = "LEFT";
						break;

						// overlayConfig.commentMaxWidth
						case "commentMaxWidth":
							if (node.FirstChild != null)
							m_commentMaxWidth = Convert.ToInt32 (node.FirstChild.Value);
							else
							m_commentMaxWidth = 20;
						break;

						// overlayConfig.autoclearEnable
						case "autoclearEnable":
							if (node.FirstChild != null)
							m_autoclearEnable = Convert.ToBoolean (node.FirstChild.Value);
							else
							m_autoclearEnable = true;
						break;

						// overlayConfig.autoclearTimeout
						case "autoclearTimeout":
							if (node.FirstChild != null)
							m_autoclearTimeout = Convert.ToInt32 (node.FirstChild.Value);
							else
							m_autoclearTimeout = 20;
						break;
					} // switch node.name
				} // foreach node in nodes(i)
			} // for i
			// Reopens only when the loaded file enables the overlay; otherwise it stays closed
			// after the close above.
			if (m_overlayEnable) cf_openOverlay ();

			return true;
		}
		
		/// <summary>
		/// Query overlay device status 
		/// </summary>		
		public bool isOverloadLoaded
		{
			get
			{
				return ib_isLoaded;
			}
		}



		/// <summary>
		/// Query the clear on close property 
		/// </summary>		
		public bool clsOnClose
		{
			get
			{
				return m_clsOnClose;
			}
			
			set
			{
				m_clsOnClose =value;
			}
		}

		/// <summary>
		/// Enable the overlay service.
		/// </summary>
		public bool overlayEnable
		{
			get
			{
				return m_overlayEnable;
			}
			
			set
			{
				// Setting the same value does nothing, so enabling an overlay that is already
				// enabled does not reopen it.
				if (m_overlayEnable != value)
				{
					m_overlayEnable = value;
					if (m_overlayEnable == true)
					{
						if (ib_isOpen) cf_closeOverlay ();
						// If the device fails to open, the flag reverts to false.
						if (! cf_openOverlay ())
						m_overlayEnable = false;
					} else
					{
						if (ib_isOpen)
						{
							// The screen is cleared before closing, because cls does nothing once
							// the device is closed.
							if (m_clsOnClose) cls ();
							cf_closeOverlay ();
						}
					}
				}
			}
		}

		
		/// <summary>
		/// Get/Set the current filename for the overlay.
		/// </summary>		
		public string currentFilename
		{
			get {return m_currentFilename; }
			set {m_currentFilename=value; }
		}
		
		/// <summary>
		/// Set/Get the name of the overlay device (usually COM1:) 
		/// </summary>		
		public string overlayDevice//Device 
		{
			get {return m_overlayDevice; }
			set
			{
				m_overlayDevice=value; 
				// A new device name reopens the overlay at once only when it is enabled. Otherwise
				// the name is used on the next open.
				if (m_overlayEnable==true)
				{
					if (ib_isOpen) cf_closeOverlay ();
					if (! cf_openOverlay ()) {m_overlayEnable=false;}
				}
			}
		}//Device properties

		/// <summary>
		/// Set/Get the Width in columns for the overlay. (usually 52) 
		/// </summary>		
		public int overlayWidth
		{
			get {return m_overlayWidth; }
			// Width and height reach the device only on the next open. writeLine truncates with
			// the new width at once.
			set {m_overlayWidth=value; }
		}


		/// <summary>
		/// Set/Get the Height in lines for the overlay. (usually 19) 
		/// </summary>		
		public int overlayHeight
		{
			get {return m_overlayHeight; }
			set {m_overlayHeight=value; }
		}

		/// <summary>
		/// Set/Get the current template in for the overlay. 
		/// </summary>		
		public string templatePath
		{
			get {return m_templatePath; }
			set {m_templatePath=value; }
		}//templatePath

		/// <summary>
		/// Set/Get the template auto load flag for the overlay.
		/// </summary>
		public bool templateAutoLoad
		{
			get {return m_templateAutoLoad; }
			set {m_templateAutoLoad = value; }
		}//templateAutoLoad
		

		/// <summary>
		/// Set/Get the datetime enable flag for the overlay. 
		/// </summary>
		public bool datetimeEnable
		{
			get {return m_datetimeEnable; }
			set {m_datetimeEnable=value; }
		}
		
		/// <summary>
		/// Set/Get the UseSTD flag for the overlay. This flag is used to select 
		/// Standard ("dd/MM/yyyy HH:mm:ss" formatting for timestamps, which is 
		/// separate to the "User" (datetimeFormat) format. 
		/// </summary>
		public bool datetimeUseSTD
		{
			get {return m_datetimeUseSTD; }
			set {m_datetimeUseSTD=value; }
		}

		/// <summary>
		/// Set/Get the datetime format used for the overlay. 
		/// This format applies only when the UseSTD (datetimeUseSTD) flag is FALSE 
		/// for the overlay.
		///
		/// <para><strong>The default format is "dd/MM/yyyy HH:mm:ss.fff"</strong></para>
		/// <list type="table">
		/// <listheader>
		///		<term>Time Format String</term>
		///		<description>Time Format Specifier</description>
		/// </listheader>
		///	<item>
		///		<term>f</term>
		///		<description>displays the tenths of seconds. "42.7"</description>
		///	</item>
		///	<item>
		///		<term>ff</term>
		///		<description>displays hundredths of seconds. "42.78"</description>
		///	</item>
		///	<item>
		///		<term>fff</term>
		///		<description>displays milliseconds. "042.783"</description>
		///	</item>
		/// </list>
		/// </summary>
		public string datetimeFormat
		{
			get {return m_datetimeFormat; }
			set {m_datetimeFormat=value; }
		}
		
		/// <summary>
		/// Set/Get the datetime x coordinate used for the overlay. 
		/// </summary>		
		public int datetimeX
		{
			get {return m_datetimeX; }
			set {m_datetimeX=value; }
		}

		/// <summary>
		/// Set/Get the datetime y coordinate used for the overlay. 
		/// </summary>		
		public int datetimeY
		{
			get {return m_datetimeY; }
			set {m_datetimeY=value; }
		}

		/// <summary>
		/// Set/Get the datetime alignment used for the overlay. 
		/// LEFT, CENTER or RIGHT. 
		/// </summary>
		public string datetimeAlign
		{
			get {return m_datetimeAlign; }
			set {m_datetimeAlign=value; }
		}

		
		/// <summary>
		/// Set/Get the display label enable flag for the overlay. 
		/// </summary>
		public bool labelEnable
		{
			get {return m_labelEnable; }
			set {m_labelEnable=value; }
		}

		/// <summary>
		/// Set/Get the label x coordinate used for the overlay. 
		/// </summary>		
		public int labelX
		{
			get {return m_labelX; }
			set {m_labelX=value; }
		}


		/// <summary>
		/// Set/Get the label y coordinate for the overlay. 
		/// </summary>		
		public int labelY//labelY
		{
			get {return m_labelY; }
			set {m_labelY=value; }
		}

		/// <summary>
		/// Set/Get the label alignment used for the overlay. 
		/// </summary>		
		public string labelAlign
		{
			get {return m_labelAlign; }
			set {m_labelAlign=value; }
		}
		

		/// <summary>
		/// Set/Get the label text used for the overlay. 
		/// </summary>		
		public string labelText
		{
			get {return m_label; }
			set {m_label= value; }
		}

		/// <summary>
		/// Set/Get the event display enable flag for the overlay. 
		/// </summary>
		public bool eventEnable
		{
			get {return m_eventEnable; }
			set {m_eventEnable=value; }
		}

		/// <summary>
		/// Set/Get the event alignment for the overlay. 
		/// </summary>		
		public string eventAlign
		{
			get {return m_eventAlign; }
			set {m_eventAlign=value; }
		}

		/// <summary>
		/// Set/Get the event x coordinate for the overlay. 
		/// </summary>		
		public int eventX
		{
			get {return m_eventX; }
			set {m_eventX=value; }
		}


		/// <summary>
		/// Set/Get the event y coordinate for the overlay. 
		/// </summary>		
		public int eventY
		{
			get {return m_eventY; }
			set {m_eventY=value; }
		}


		/// <summary>
		/// Set/Get the event text for the overlay. 
		/// </summary>		
		public string eventText
		{
			get {return m_event; }
			set
			{
				// The text is not cut to commentMaxWidth, unlike commentText. Only the event
				// segment is redrawn; the date and time and the countdown step wait for the next
				// tic.
				m_event= value;
				// retrig timeout
				ii_autoClearTicRemaining = m_autoclearTimeout;
				cf_overlayUpdateEx("event");
			}
		}


		/// <summary>
		/// Set/Get the comment display enable flag. 
		/// </summary>
		public bool commentEnable
		{
			get {return m_commentEnable; }
			set {m_commentEnable=value; }
		}


		/// <summary>
		/// Set/Get the event alignment for the overlay. 
		/// </summary>		
		public string commentAlign
		{
			get {return m_commentAlign; }
			set {m_commentAlign=value; }
		}


		/// <summary>
		/// Set/Get the event x coordinate for the overlay. 
		/// </summary>		
		public int commentX
		{
			get {return m_commentX; }
			set {m_commentX=value; }
		}


		/// <summary>
		/// Set/Get the event y coordinate for the overlay. 
		/// </summary>		
		public int commentY
		{
			get {return m_commentY; }
			set {m_commentY=value; }
		}


		/// <summary>
		/// Set/Get the commentMaxWidth used for the overlay. 
		/// </summary>		
		public int commentMaxWidth
		{
			get {return m_commentMaxWidth; }
			set {m_commentMaxWidth=value; }
		}
		
		
		/// <summary>
		/// Set/Get the comment text for the overlay. 
		/// </summary>		
		public string commentText
		{
			get{ return m_comment; }
			set
			{
				// Same truncation as in showEvent; value must not be null.
				m_comment = 
				value.Length>m_commentMaxWidth && m_commentMaxWidth !=0?
				value.Substring (0,m_commentMaxWidth):value;
				// retrig timeout
				ii_autoClearTicRemaining = m_autoclearTimeout;
				cf_overlayUpdateEx ("comment");
			}
		}
		
		/// <summary>
		/// Set/Get the eventclear enable flag for the overlay. 
		/// </summary>
		public bool autoclearEnable
		{
			get {return m_autoclearEnable; }
			set {m_autoclearEnable=value; }
		}
		
		/// <summary>
		/// Set/Get the eventclear timeout for the overlay. 
		/// </summary>		
		public int autoclearTimeOut
		{
			get {return m_autoclearTimeout; }
			set {m_autoclearTimeout=value; }
		}
				
		/// <summary>
		/// Loads a text template file onto the overlay display.
		/// </summary>
		///	<param name="filename"> The filename to load as a template for the.
		///		The filename can include a full path, or just the filename. If only the 
		//		filename is selected then the working directory is assumed to be 
		///		the same as the configuration filename path.
		/// </param>
		/// <remarks>Reads filename, assigning it to the overlaylines directly.
		/// if there are less than the required lines in the file, the lines are space padded.
		/// if there are more than the required lines in the file, the extra lines are ignored.
		/// </remarks>
		public bool loadOverlayText (string filename)
		{
			string fName = filename;
			string fLine;

			int  x=0;
			bool injustify=false;
			string juststr="";

			// A name not found as given is looked up in the directory of the current configuration
			// file.
			if (! System.IO.File.Exists (fName))
			{
				fName = PelnoVoTools.dirname (this.m_currentFilename) + "/" + filename;
				if (! System.IO.File.Exists (fName))
				return false;
			}


			// open file 
			StreamReader sR = new StreamReader (fName);

			// get each line
			cls ();
			
			// Only the first m_overlayHeight lines are read, and missing lines stay blank after
			// cls. Characters past m_overlayWidth are ignored.
			for (int line = 0; line < m_overlayHeight;line ++)
			{
				fLine = sR.ReadLine ();
				if (fLine != null)
				{
					string outStr = "";
					// A line starting with character code 2 is skipped, which leaves that row
					// blank.
					if (fLine.Length == 0 || fLine[0] !=2)
					{
					// parse for control chars
					injustify = false; 
					x = 0; 
					juststr = "";
					for (int c = 0; ( c <m_overlayWidth && c < fLine.Length); c++)
					{
						// Code 1 before any visible character moves the start column one to the
						// right and writes nothing, so those cells keep their content. After
						// visible text, code 1 stands for a space.
						if (fLine[c] == 1)  // right just
						{
							if (! injustify) x++;
							else
							juststr+=' ';
						}
						else if (fLine[c] ==' ')
						{
							// Spaces, and code 1 after text, are held back and emitted only when
							// another visible character follows, so trailing blanks are never
							// written. Take a line of two code-1 characters, then "AB", a space, a
							// code 1, "C" and two spaces: it is written as "AB  C" at column 2.
							// Leading plain spaces, unlike code 1, are written out.
							juststr += ' ';
						}
						else
						{
							if (juststr != "")
							{
								outStr+=juststr;
								juststr = "";
							}
							injustify = true;
							outStr+=fLine[c];
						}
					}
					// writeLine does nothing while the device is closed, so the file is read but
					// nothing appears.
					writeLine (x,line,outStr);
					} // if fline==02-->skip
				} // if fline == null - eof
			} // for line
			sR.Close ();
			return true;
		}//loadOverlayText


		/// <summary>
		/// Reads filename, assigning it to the overlaylines directly and coping with alignment.
		/// if there are less than the required lines in the file, the lines are space padded.
		/// if there are more than the required lines in the file, the extra lines are ignored.
		/// </summary>
		///	<param name="filename"> The filename to load as a template for the.
		///		The filename can include a full path, or just the filename. If only the 
		//		filename is selected then the working directory is assumed to be 
		///		the same as the configuration filename path.
		/// </param>
		/// <param name="a_lines">This is the array of labels used for overlay display on the form</param>
		/// <param name="a_nLines">The maximum number of lines in the overlaylines.</param>
		/// <param name="a_maxWidth">The maximum number of characters in a line.</param>
		/// <param name="a_maxHeight">The maximum number of lines in a form.</param>
		/// <param name="a_writeToOverlay">
		///		If true, then the template is mapped with alignment, to the character cels.
		///		If false then the template is mapped to the label cells, with alignment.
		///	</param>
		/// <remarks>
		/// This function interprets the template for current alignment.
		/// With a_writeToOverlay=true, then the overlay will display the template with alignment.
		/// With a_writeToOverlay=false, then the underlying label cells will display the aligned text.
		/// </remarks>
		public bool loadOverlayText (string filename, System.Windows.Forms.Label[] a_lines, int a_nLines, int a_maxWidth, int a_maxHeight,bool a_writeToOverlay)
		{
			string fName = filename;
			string fLine;

			string outStr;
			string modLine="";
			int  x=0;
			bool injustify=false;
			string juststr="";

			// look for filename as is first
			if (! System.IO.File.Exists (fName))
			{
				// no, ok, create the full path name offset from the directory the config 
				// file is in ..
				fName = PelnoVoTools.dirname (this.m_currentFilename) + "/" + filename;
				if (! System.IO.File.Exists (fName))
				return false;
			}


			// open file 
			StreamReader sR = new StreamReader (fName);

			// get each line
			if (a_writeToOverlay) cls ();
			// a_maxHeight sets how many lines are read, and a_nLines how many labels exist. Rows
			// at or past a_nLines are parsed but not shown in labels.
			for (int line = 0; line < a_maxHeight;line ++)
			{
				fLine = sR.ReadLine ();
				if (fLine == null)
				{
					// Past the end of the file, the label row is filled with a_maxWidth spaces.
					if (line < a_nLines)
					a_lines[line].Text = "".PadLeft (a_maxWidth,' ');
				}
				else
				{
				// check for skip line
				outStr = "";
				modLine ="";
					if (fLine.Length > 0 && fLine[0]==2)
					{
					// skip
						if (line < a_nLines)
						a_lines[line].Text = "".PadLeft (a_maxWidth,' ');
					} // skip
					else
					{
					// parse for control chars
					injustify = false; 
					x = 0; 
					juststr = "";
					for (int c = 0; ( c <a_maxWidth && c < fLine.Length); c++)
					{
						if (fLine[c] == 1)  // right just
						{
							// outStr keeps every column for the label preview, with code 1 and
							// spaces both shown as spaces. modLine follows the same rules as the
							// single-argument overload for the device.
							outStr+=' ';
							if (! injustify) x++;
							else
							juststr+=' ';
						}
						else if (fLine[c] ==' ')
						{
							outStr+=' ';
							juststr += ' ';
						}
						else
						{
							if (juststr != "")
							{
								modLine+=juststr;
								juststr = "";
							}
							injustify = true;
							outStr+=fLine[c];
							modLine+=fLine[c];
						}
					} // for each char
					// Label text is padded on the right to a_maxWidth, which is the length
					// saveOverlayText reads back.
					if (line < a_nLines)
					if (outStr.Length < a_maxWidth)
					a_lines[line].Text = outStr+"".PadLeft (a_maxWidth-outStr.Length,' ');
					else
					a_lines[line].Text = outStr;

					if (a_writeToOverlay)
					writeLine (x,line,modLine);
					} // else not skip line
				} // fline not null
			} // for line
			sR.Close ();
			// This only forces a rewrite of the segments on the next tic, and it resets the auto
			// clear countdown even when a_writeToOverlay is false.
			refresh ();
			return true;
		}//loadOverlayText



		/// <summary>
		/// Saves the displayed overlay text to a text file (presumably a template).
		/// </summary>
		///	<param name="filename"> The filename to load as a template for the.
		///		The filename can include a full path, or just the filename. If only the 
		//		filename is selected then the working directory is assumed to be 
		///		the same as the configuration filename path.
		/// </param>
		/// <remarks>reads overlaylines and saves it to the filename.
		/// </remarks>
		public bool saveOverlayText (string filename, System.Windows.Forms.Label[] a_lines, int a_nLines, int a_maxWidth, int a_maxHeight)
		{
			string fName = filename;
			string path = PelnoVoTools.dirname (filename);
			// A name without a directory is saved next to the current configuration file.
			// loadOverlayText, by contrast, first looks for the name relative to the working
			// directory.
			if (path == "")
			fName = PelnoVoTools.dirname (this.m_currentFilename) + "/" + filename;
			string str;
			string fileLine;
			bool isSkipLine;
			bool injustify;
			System.IO.StreamWriter sW;
			int ln;
			int i;
			
			// save alignment and text
			try
			{
				sW = new System.IO.StreamWriter (fName,false);
				for (ln=0; ln < a_nLines; ln++)
				{
					fileLine = "";
					str = a_lines[ln].Text;
					isSkipLine = true;
					injustify = false;
					// Each label text needs at least a_maxWidth characters. A shorter one throws,
					// and the method then returns false.
					for (i=0; i < a_maxWidth; i++)
					{
						// This is the inverse of the load parsing. Leading spaces become code 1,
						// so a load shifts the start column instead of writing blanks.
						if (str[i] ==' ' && ! injustify) 
						fileLine+= (char)1;
						else
						{
							if (str[i] != ' ') injustify = true;
							isSkipLine = false;
							fileLine+= str[i];
						}
					}
					// if skipline, set skip char, ignore further processing.
					if (isSkipLine)
					{
						// A line of only spaces is stored as a single code 2, which the load
						// skips.
						fileLine = ((char)2).ToString ();
					} // skip line

					// trim right
					for (i=a_maxWidth-1; i > 0 ; i--)
					{
						// Trailing spaces after the last visible character are replaced with code
						// 1, padding the line to a_maxWidth. With width 5 and "  AB ", the line
						// becomes code 1, code 1, "AB", code 1. A line whose last column is
						// visible is kept as built.
						if (str[i] != ' ')
						{
						// done
							if (i==a_maxWidth-1) break;
							fileLine = fileLine.Substring (0,i+1).PadRight (a_maxWidth, (char)1);
							break;
						}
					}
					sW.WriteLine (fileLine);
				}//lines
				sW.Close ();
				return true;
			} catch 
			{
			}
			return false;
		}//saveOverlayText (
		
		/// <summary>
		/// Clear the overlay display (cls)
		/// </summary>
		public void cls()
		{
			// Does nothing while the device is closed.
			if (ib_isOpen)
			{
				ix_sdk.Cls ();
			}
		}
		
		/// <summary>
		/// Write a line to the overlay display at the specified position
		/// </summary>
		/// <param name="x">The x coordinate of the text insertion point  (origin zero)</param>
		/// <param name="y">The y coordinate of the text insertion point  (origin zero)</param>
		/// <param name="msg">The line of text</param>
		/// <remarks>
		/// The message is truncated to fit the overlay width before it is written.
		/// </remarks>
		public bool writeLine (int x, int y, string msg)
		{
			if (! ib_isOpen) return false;
			// x must not exceed overlayWidth, because a negative length makes Substring throw.
			// With width 52, x = 40 and a 20-character message, only the first 12 characters are
			// written.
			if (msg.Length > overlayWidth - x)
			{
				ix_sdk.WriteLine (x,y,msg.Substring (0, overlayWidth - x),false);
			} else
			{
				ix_sdk.WriteLine (x,y,msg, false);
			}
			return true;
		}
		
		/// <summary>
		/// Reads the current x,y coordinates from the VFD
		/// </summary>
		/// <param name="x">The current x coordinate for the cursor. (Origin zero)</param>
		/// <param name="y">The current y coordinate for the cursor. (Origin zero)</param>
		public bool GetPosition (ref int x, ref int y)
		{
			// When the overlay is closed, x and y are left as passed.
			if (! ib_isOpen) return false;
			ix_sdk.GetPosition (ref x, ref y);
			return true;
		}
		
		/// <summary>
		/// Save the overlay configuration using the current filename property.
		/// </summary>
		public void save ()
		{
			// ib_isLoaded is set only when this save succeeds. The overload that takes a name does
			// not set it.
			if (m_currentFilename !="")
			if (save (m_currentFilename)) ib_isLoaded = true;
		}//save
		
		/// <summary>
		/// Save the overlay configuration to a XML file.
		/// </summary>
		/// <param name="a_fileName">A fileName. Can include a full path, or just the filename. 
		///		if only the filename is selected then the working directory is assumed 
		///		to be the same as the configuration filename path.
		/// </param>
		/// <remarks>
		/// Creates a file <see cref="a_fileName" /> containing the overlay 
		/// configuration data. A .OLD copy of any pre-existing file is also created first.
		/// </remarks>
		public bool save (string a_fileName)
		{
			string fName=a_fileName;
			XmlDocument doc = new XmlDocument ();

			// An existing file is moved to its name plus ".old", replacing any older backup,
			// before writing. If the save then fails, only the backup remains.
			if (System.IO.File.Exists (fName))
			{
				if (System.IO.File.Exists (fName+".old"))
				System.IO.File.Delete (fName+".old");
				System.IO.File.Move (fName, fName+".old");
			}
			
			// <?xml version="1.0" encoding="UTF-8"?>
			XmlNode docNode = doc.CreateXmlDeclaration ("1.0", "UTF-8", null);                
			doc.AppendChild (docNode);
		
			// <Overlay>
			XmlNode xmlNode = doc.CreateElement ("Overlay");
			// Element names must match the case labels in load, which finds OverlayConfig at any
			// depth under this root.
			doc.AppendChild (xmlNode);

			// <OverlayConfig>
			XmlNode cfgNode = doc.CreateElement ("OverlayConfig");
			xmlNode.AppendChild (cfgNode);

			// <overlayDevice> </overlayDevice>
			XmlNode childNode = doc.CreateElement ("overlayDevice");
			childNode.AppendChild (doc.CreateTextNode (m_overlayDevice));
			cfgNode.AppendChild (childNode);

			// <overlayHeight> </overlayHeight>
			childNode = doc.CreateElement ("overlayHeight");
			childNode.AppendChild (doc.CreateTextNode (m_overlayHeight.ToString ()));
			cfgNode.AppendChild (childNode);

			// <overlayWidth> </overlayWidth>
			childNode = doc.CreateElement ("overlayWidth");
			childNode.AppendChild (doc.CreateTextNode (m_overlayWidth.ToString ()));
			cfgNode.AppendChild (childNode);

			// <overlayEnable> </overlayEnable>
			childNode = doc.CreateElement ("overlayEnable");
			childNode.AppendChild (doc.CreateTextNode (m_overlayEnable.ToString ()));
			cfgNode.AppendChild (childNode);

			// <clsOnClose> </clsOnClose>
			childNode = doc.CreateElement ("clsOnClose");
			childNode.AppendChild (doc.CreateTextNode (m_clsOnClose.ToString ()));
			cfgNode.AppendChild (childNode);

			// <templateAutoLoad> <templateAutoLoad>
			childNode = doc.CreateElement ("templateAutoLoad");
			childNode.AppendChild (doc.CreateTextNode (m_templateAutoLoad.ToString ()));
			cfgNode.AppendChild (childNode);

			// <templatePath> <templatePath>
			childNode = doc.CreateElement ("templatePath");
			childNode.AppendChild (doc.CreateTextNode (m_templatePath));
			cfgNode.AppendChild (childNode);

			// <datetimeEnable> <datetimeEnable>
			childNode = doc.CreateElement ("datetimeEnable");
			childNode.AppendChild (doc.CreateTextNode (m_datetimeEnable.ToString ()));
			cfgNode.AppendChild (childNode);

			// <datetimeUseSTD> </datetimeUseSTD>
			childNode = doc.CreateElement ("datetimeUseSTD");
			childNode.AppendChild (doc.CreateTextNode (m_datetimeUseSTD.ToString ()));
			cfgNode.AppendChild (childNode);

			// <datetimeFormat> <datetimeFormat>
			childNode = doc.CreateElement ("datetimeFormat");
			childNode.AppendChild (doc.CreateTextNode (m_datetimeFormat));
			cfgNode.AppendChild (childNode);
			
			// <datetimeX> </datetimeX>
			childNode = doc.CreateElement ("datetimeX");
			childNode.AppendChild (doc.CreateTextNode (m_datetimeX.ToString ()));
			cfgNode.AppendChild (childNode);

			// <datetimeY> </datetimeY>
			childNode = doc.CreateElement ("datetimeY");
			childNode.AppendChild (doc.CreateTextNode (m_datetimeY.ToString ()));
			cfgNode.AppendChild (childNode);

			// <datetimeAlign> <datetimeAlign>
			childNode = doc.CreateElement ("datetimeAlign");
			childNode.AppendChild (doc.CreateTextNode (m_datetimeAlign));
			cfgNode.AppendChild (childNode);

			// <labelEnable> </labelEnable>
			childNode = doc.CreateElement ("labelEnable");
			childNode.AppendChild (doc.CreateTextNode (m_labelEnable.ToString ()));
			cfgNode.AppendChild (childNode);

			// <label> </label>
			childNode = doc.CreateElement ("label");
			childNode.AppendChild (doc.CreateTextNode (m_label));
			cfgNode.AppendChild (childNode);

			// <labelX> </labelX>
			childNode = doc.CreateElement ("labelX");
			childNode.AppendChild (doc.CreateTextNode (m_labelX.ToString ()));
			cfgNode.AppendChild (childNode);

			// <labelY> </labelY>
			childNode = doc.CreateElement ("labelY");
			childNode.AppendChild (doc.CreateTextNode (m_labelY.ToString ()));
			cfgNode.AppendChild (childNode);

			// <labelAlign> </labelAlign>
			childNode = doc.CreateElement ("labelAlign");
			childNode.AppendChild (doc.CreateTextNode (m_labelAlign));
			cfgNode.AppendChild (childNode);
			
			// <eventEnable> </eventEnable>
			childNode = doc.CreateElement ("eventEnable");
			childNode.AppendChild (doc.CreateTextNode (m_eventEnable.ToString ()));
			cfgNode.AppendChild (childNode);

			// <event> </event>
			childNode = doc.CreateElement ("event");
			childNode.AppendChild (doc.CreateTextNode (m_event));
			cfgNode.AppendChild (childNode);

			// <eventX> </eventX>
			childNode = doc.CreateElement ("eventX");
			childNode.AppendChild (doc.CreateTextNode (m_eventX.ToString ()));
			cfgNode.AppendChild (childNode);

			// <eventY> </eventY>
			childNode = doc.CreateElement ("eventY");
			childNode.AppendChild (doc.CreateTextNode (m_eventY.ToString ()));
			cfgNode.AppendChild (childNode);

			// <eventAlign> </eventAlign>
			childNode = doc.CreateElement ("eventAlign");
			childNode.AppendChild (doc.CreateTextNode (m_eventAlign));
			cfgNode.AppendChild (childNode);
			
			// <commentEnable> </commentEnable>
			childNode = doc.CreateElement ("commentEnable");
			childNode.AppendChild (doc.CreateTextNode (m_commentEnable.ToString ()));
			cfgNode.AppendChild (childNode);

			// <comment> </comment>
			childNode = doc.CreateElement ("comment");
			childNode.AppendChild (doc.CreateTextNode (m_comment));
			cfgNode.AppendChild (childNode);

			// <commentX> </commentX>
			childNode = doc.CreateElement ("commentX");
			childNode.AppendChild (doc.CreateTextNode (m_commentX.ToString ()));
			cfgNode.AppendChild (childNode);

			// <commentY> </commentY>
			childNode = doc.CreateElement ("commentY");
			childNode.AppendChild (doc.CreateTextNode (m_commentY.ToString ()));
			cfgNode.AppendChild (childNode);

			// <commentAlign> </commentAlign>
			childNode = doc.CreateElement ("commentAlign");
			childNode.AppendChild (doc.CreateTextNode (m_commentAlign));
			cfgNode.AppendChild (childNode);

			// <commentMaxWidth> </commentMaxWidth>
			childNode = doc.CreateElement ("commentMaxWidth");
			childNode.AppendChild (doc.CreateTextNode (m_commentMaxWidth.ToString ()));
			cfgNode.AppendChild (childNode);

			// <autoClearEnable> </autoclearEnable>
			childNode = doc.CreateElement ("autoclearEnable");
			childNode.AppendChild (doc.CreateTextNode (m_autoclearEnable.ToString ()));
			cfgNode.AppendChild (childNode);
			
			// <autoclearTimeout> </autoclearTimeout>
			childNode = doc.CreateElement ("autoclearTimeout");
			childNode.AppendChild (doc.CreateTextNode (m_autoclearTimeout.ToString ()));
			cfgNode.AppendChild (childNode);
			try
			{
				doc.Save (fName);
				return true;
			}
			catch
			{
				return false;
			}
		}//save
	
		/// <summary>
		/// This function updates the overlay display with an event, comment, date & time.
		/// </summary>
		private void cf_overlayUpdate ()
		{
			cf_overlayUpdateEx ("");
		}

		/// <summary>
		/// This function updates the overlay display with an event, comment, date & time.
		/// </summary>
		/// <remarks>
		/// The text segments, are only rewritten if new content is detected,  
		/// otherwise the text segments are cleared is blanked. This minimises 
		/// the number of write operations and character traffic to the VFD serial port.
		/// </remarks>
		private void cf_overlayUpdateEx (string ovlSubSystem)
		{
			// source standard time for display for all uses in this method
			System.DateTime dt = System.DateTime.Now;
			// check if device supports this oper
			if (! ib_isOpen) return;
			
			string fmt;
			string output;
			int justifiedX;
			int len;
			
			// see if this call is auto clear i.e. no subsystem
			if (ovlSubSystem =="")
			{
				// The counter stops at 0. With auto clear off it still counts down, but nothing is
				// cleared or promoted when it reaches 0.
				if (ii_autoClearTicRemaining > 0)
				{
					ii_autoClearTicRemaining--;
					if (m_autoclearEnable)
					if (ii_autoClearTicRemaining ==0)
					{
						// An empty pending event counts as nothing queued. A queued pair with an
						// empty event is dropped, and the display is cleared instead.
						if (m_eventPending != "")
						{
							m_event = m_eventPending;
							m_eventPending = "";
							m_comment = m_commentPending;
							m_commentPending = "";
							ii_autoClearTicRemaining = m_autoclearTimeout;
						} else {
							// Empty text makes the event and comment blocks below blank the old
							// spans and write nothing new.
							m_event = "";
							m_comment = "";
						}
					}
				}
				// update date time
				if (m_datetimeEnable)
				{
					// The standard pattern has no fraction and gives 19 characters; the default
					// user pattern gives 23 with milliseconds. In a .NET custom pattern, '/' and
					// ':' are replaced by the current culture's separators.
					fmt = m_datetimeUseSTD?"dd/MM/yyyy HH:mm:ss":m_datetimeFormat;
					output = dt.ToString (fmt);
					len = output.Length;
					// what alignment
					switch (m_datetimeAlign)
					{
							// RIGHT takes the X coordinate as the column just past the last
							// character, and CENTER as the middle of the text (integer half
							// length). Both clamp to column 0, and any other value acts as LEFT.
							// With X = 40 and a 10-character text, RIGHT starts at 30 and CENTER
							// at 35; with X = 8, RIGHT starts at 0. Label, event and comment use
							// the same rules.
							case "LEFT":
								justifiedX = m_datetimeX;
							break;
							case "RIGHT":
								if (m_datetimeX > len)
								justifiedX = m_datetimeX - len;
								else
								justifiedX =0;
							break;
							case "CENTER":
								if (m_datetimeX > len/2)
								justifiedX = m_datetimeX - len/2;
								else
								justifiedX =0;
							break;
							default:
								justifiedX = m_datetimeX;
							break;
					} // switch
					
					// clear the old text ..
					if (m_last_timeLen >0)
					{
						// if rejusting then clear the whole old line & a new time string.
						if (m_last_timeY != m_datetimeY) 
						ix_sdk.WriteLine (m_last_timeX,m_last_timeY,"".PadRight (m_last_timeLen, ' '),false); 
						else if (m_last_timeX != justifiedX) 
						ix_sdk.WriteLine (m_last_timeX,m_last_timeY,"".PadRight (m_last_timeLen, ' '),false); 
					}
					// for the next clearing action..
					m_last_timeLen = len;
					// The time is written on every tic without comparing it to the last text. The
					// old span is blanked first only when the start row or column moves, so a
					// string of the same length simply overwrites itself.
					m_last_timeX = justifiedX;
					m_last_timeY = m_datetimeY;

					// write in new coordinates
					ix_sdk.WriteLine (justifiedX,m_datetimeY, output, false);
				}	
				else if (m_last_timeLen > 0) // has disabled
				{
					// Disabling blanks the last drawn span once. A zero length marks that nothing
					// is left on screen.
					ix_sdk.WriteLine (m_last_timeX,m_last_timeY,"".PadRight (m_last_timeLen, ' '),false); 
					m_last_timeLen = 0;
				}
			} // if time update wanted ..

			// do label
			if (ovlSubSystem =="" || ovlSubSystem=="label")
			{
				if (m_labelEnable)
				{
					len = m_label.Length;
					// what alignment
					switch (m_labelAlign)
					{
						case "LEFT":
							justifiedX = m_labelX;
							break;
						case "RIGHT":
							if (m_labelX > len)
							justifiedX = m_labelX - len;
							else
							justifiedX =0;
							break;
						case "CENTER":
							if (m_labelX > len/2)
							justifiedX = m_labelX - len/2;
							else
							justifiedX =0;
							break;
						default:
							justifiedX = m_labelX;
							break;
					} // switch
				
					// if position has changed then 
					// clear the old text ..
					if (m_last_labelLen >0)
					{
						// A row change or a move of the start column blanks the whole old span.
						// Zeroing m_last_labelLen and m_lastLabel then forces the write below,
						// even if the text is unchanged. At the same place, a shorter label also
						// blanks first, so no tail of the old text remains.
						if (m_last_labelY != m_labelY) 
						{
							ix_sdk.WriteLine (m_last_labelX, m_last_labelY,"".PadRight (m_last_labelLen, ' '),false); 
							m_last_labelLen = 0;
							m_lastLabel = "";
						} else
						if (m_last_labelX != justifiedX || m_last_labelLen > m_label.Length) // moved, or shorter at the same place
						{
							ix_sdk.WriteLine (m_last_labelX, m_last_labelY,"".PadRight (m_last_labelLen, ' '),false); 
							m_last_labelLen = 0;
							m_lastLabel = "";
						}
					}
				
					// write in new coordinates
					if (m_lastLabel != m_label)
					{
						// for the next clearing action..
						m_last_labelLen = len;
						m_lastLabel = m_label;
						m_last_labelX = justifiedX;
						m_last_labelY = m_labelY;

						// Text is written only when it differs from the last text written, which
						// keeps serial traffic down between forced redraws.
						ix_sdk.WriteLine (justifiedX,m_labelY, m_label, false);
					}
				}	
				else if (m_last_labelLen >0)  // has disabled
				{
					ix_sdk.WriteLine (m_last_labelX,m_last_labelY,"".PadRight (m_last_labelLen, ' '),false); 
					m_last_labelLen = 0;
					m_lastLabel = "";
				}
			 } // if label update wanted ..

			// do event
			if (ovlSubSystem =="" || ovlSubSystem=="event")
			{
				if (m_eventEnable)
				{
					len = m_event.Length;
					// what alignment
					switch (m_eventAlign)
					{
						case "LEFT":
							justifiedX = m_eventX;
							break;
						case "RIGHT":
							if (m_eventX > len)
							justifiedX = m_eventX - len;
							else
							justifiedX =0;
							break;
						case "CENTER":
							if (m_eventX > len/2)
							justifiedX = m_eventX - len/2;
							else
							justifiedX =0;
							break;
						default:
							justifiedX = m_eventX;
							break;
					} // switch
				
					// if position has changed then 
					// clear the old text ..
					if (m_last_eventLen >0)
					{
						// Moving or shrinking text blanks the old span and forgets it, so the
						// write below draws over clean cells. An event cleared to empty is blanked
						// here and then not written, because the empty text equals the forgotten
						// last text.
						if (m_last_eventY != m_eventY) 
						{
							ix_sdk.WriteLine (m_last_eventX, m_last_eventY,"".PadRight (m_last_eventLen, ' '),false); 
							m_lastEvent = "";
							m_last_eventLen = 0;
						}
						else if (m_last_eventX != justifiedX) 
						{
							ix_sdk.WriteLine (m_last_eventX, m_last_eventY,"".PadRight (m_last_eventLen, ' '),false); 
							m_lastEvent = "";
							m_last_eventLen = 0;
						}
						else if (m_last_eventLen > m_event.Length) // cleared? same string X!!
						{
							ix_sdk.WriteLine (m_last_eventX, m_last_eventY,"".PadRight (m_last_eventLen, ' '),false); 
							m_lastEvent = "";
							m_last_eventLen = 0;
						}
					}
				
					// write in new coordinates
					if (m_lastEvent != m_event)
					{
						// for the next clearing action..
						m_last_eventLen = len;
						m_lastEvent = m_event;
						m_last_eventX = justifiedX;
						m_last_eventY = m_eventY;

						ix_sdk.WriteLine (justifiedX,m_eventY, m_event, false);
					}
				}
				else if (m_last_eventLen >0)  // has disabled
				{
					ix_sdk.WriteLine (m_last_eventX,m_last_eventY,"".PadRight (m_last_eventLen, ' '),false); 
					m_last_eventLen = 0;
					m_lastEvent = "";
				}
			} // if eventUpdate wanted ..

			// do comment
			if (ovlSubSystem =="" || ovlSubSystem=="comment")
			{
				if (m_commentEnable)
				{
					len = m_comment.Length;
					// what alignment
					switch (m_commentAlign)
					{
						case "LEFT":
							justifiedX = m_commentX;
							break;
						case "RIGHT":
							if (m_commentX > len)
							justifiedX = m_commentX - len;
							else
							justifiedX =0;
							break;
						case "CENTER":
							if (m_commentX > len/2)
							justifiedX = m_commentX - len/2;
							else
							justifiedX =0;
							break;
						default:
							justifiedX = m_commentX;
							break;
					} // switch
				
					// if position has changed then 
					// clear the old text ..
					if (m_last_commentLen >0)
					{
						// Same blanking rules as the event segment.
						if (m_last_commentY != m_commentY) 
						{
							ix_sdk.WriteLine (m_last_commentX, m_last_commentY,"".PadRight (m_last_commentLen, ' '),false); 
							m_lastComment = "";
							m_last_commentLen = 0;
						}
						else if (m_last_commentX != justifiedX) 
						{
							ix_sdk.WriteLine (m_last_commentX, m_last_commentY,"".PadRight (m_last_commentLen, ' '),false); 
							m_lastComment = "";
							m_last_commentLen = 0;
						}
						else if (m_last_commentLen > m_comment.Length) // cleared? same string X!!
						{
							ix_sdk.WriteLine (m_last_commentX, m_last_commentY,"".PadRight (m_last_commentLen, ' '),false); 
							m_lastComment = "";
							m_last_commentLen = 0;
						}
					}
				
					// write in new coordinates
					if (m_comment != m_lastComment)
					{
						// for the next clearing action..
						m_last_commentLen = len;
						m_lastComment = m_comment;
						m_last_commentX = justifiedX;
						m_last_commentY = m_commentY;
						
						ix_sdk.WriteLine (justifiedX,m_commentY, m_comment, false);
					}
				}
				else if (m_last_commentLen >0)  // has disabled
				{
					ix_sdk.WriteLine (m_last_commentX,m_last_commentY,"".PadRight (m_last_commentLen, ' '),false); 
					m_last_commentLen = 0;
					m_lastComment = "";
				}
			}
		}
	
		/// <summary>
		/// This function updates the overlay display directly with an event, 
		/// comment, date & time.
		/// </summary>
		/// <remarks>
		/// This realtime update version re-writes all elements to the VFD with
		/// out regard to how they may or may not have changed.
		/// </remarks>
		public void refresh ( )
		{
			// Clearing the remembered texts and lengths makes the next tic rewrite label, event
			// and comment; nothing is written here. Because the lengths are zeroed, the old spans
			// are not blanked before that rewrite. The auto clear countdown also restarts, so the
			// current event stays for a full timeout.
			m_lastLabel="";
			m_last_labelLen=0;

			m_lastComment="";
			m_last_commentLen=0;

			m_lastEvent="";
			m_last_eventLen=0;
			// retrig timeout
			ii_autoClearTicRemaining = m_autoclearTimeout;
		}

		/// <summary>
		/// This function updates the directly realtime, with an event, 
		/// comment, date & time.
		/// </summary>
		/// <remarks>
		/// Depending whether the subsystem is EVENT, LABEL, COMMENT or other,
		/// forces the corresponding overlay segment to be re-written 
		/// during the next clock clock tic.
		/// The value string is interpreted depending on the subsystem.
		/// Unrecognised subsystem identifiers result in no refreshed items, 
		/// and no errors being raised.
		/// </remarks>
		public void refresh (string subsystem, string value)
		{
			// The names here are upper case, unlike the lower-case subsystem names
			// cf_overlayUpdateEx takes. An empty value keeps the current text and only forces a
			// rewrite. Unlike commentText, a new comment here is not cut to commentMaxWidth.
			switch (subsystem)
			{
				case "LABEL":
					m_lastLabel="";
					m_last_labelLen=0;
					if (value != "")
					m_label = value;
					break;
				case "COMMENT":
					m_lastComment="";
					m_last_commentLen=0;
					if (value != "")
					m_comment = value;
					break;
				case "EVENT":
					m_lastEvent="";
					m_last_eventLen=0;
					if (value != "")
					m_event = value;
					break;
			}
			// retrig timeout
			ii_autoClearTicRemaining = m_autoclearTimeout;
		}//refresh
		
		/// <summary>
		/// Shows or Hides the native overlay manager window.
		/// </summary>
		///	<param name="showManager">If true, the overlay manager window
		///		that manages the underlying native emulated overlay interface
		///		(the BM206), and displays the last message text. The window is 
		///		visibility is toggled if this variable is true, or false.
		/// </param>
		public void overlayManager (bool showManager)
		{
			if (ib_isOpen)
			{
				// Errors while changing the window's visibility are ignored.
				if (showManager)
					try
					{
						iw_OverlayManager.Visible = true;
					} catch
					{
					}
				else
					try
					{
						iw_OverlayManager.Visible = false;
					} catch
					{
					}
			}
		}
		
		/// <summary>
		/// Handles the tic and error messages sent by the overlay manager window.
		/// Error reports are ignored silently.
		/// </summary>
		public bool overlayManagerCallback (System.Object Sender, int lParam, int wParam)
		{
			switch (lParam)
			{
				case 0:  // tic
					if (ib_enableAutoRefresh)
					{
						// Every il_refreshInterval tics the remembered texts are forgotten, so
						// label, event and comment are rewritten in full. The first such redraw
						// comes after the initial 5 tics of il_refreshTic.
						il_refreshTic--;
						if (il_refreshTic <= 0)
						{
							il_refreshTic = il_refreshInterval;
							m_lastLabel=""; // a redraw: the event keeps its timeout, the lengths stay to blank a clear on this tic
							m_lastComment="";
							m_lastEvent="";
						}
					}
					// Each tic drives the auto clear countdown, the date and time, and the three
					// text segments.
					cf_overlayUpdate ();
					break;
				case 999: // report error
					// This is used to report network errors, state etc, in order to 
					// not crash the software trapping the overlay.
					int err = wParam;
					switch (err)
					{
						case 0:
							break;
						case 1:
							break;
					}
					break;
				case 1:  // abort from dialog - doesnt exist
					break;
			}
			// Returns true whatever lParam holds. Error codes and unknown codes trigger nothing.
			return true;
		}//overlayManagerCallback


	}//overlay Class
}//namespace
