using System;
using System.Windows.Forms;

namespace PelnoVo
{
	/// <summary>
	/// The emulated native overlay manager window that drives the overlay.
	/// It tics the overlay once a second, and when shown displays the 
	/// overlay's current message text, updated on each tic.
	/// </summary>
	public class overlayManager : Form
	{
		// the overlay driven and its callback
		private overlay ix_overlay;
		private OverlayManagerCallback ix_callback;
		// the once a second tic, and the last message text display
		private Timer iw_tic;
		private Label iw_message;

		/// <summary>
		/// Creates the overlay manager window.
		/// </summary>
		///	<param name="a_msgID">The message id the overlay device reports with</param>
		public overlayManager (int a_msgID)
		{
			Text = "PelnoVo overlay manager";
			iw_message = new Label ();
			iw_message.Dock = DockStyle.Fill;
			Controls.Add (iw_message);
			iw_tic = new Timer ();
			iw_tic.Interval = 1000;
			// The Windows Forms timer raises Tick on this window's thread, so cf_tic and the label
			// update need no Invoke.
			iw_tic.Tick += new EventHandler (cf_tic);
		}

		/// <summary>
		/// Sets the callback called on each tic (lParam 0).
		/// </summary>
		public void setCallback (OverlayManagerCallback a_callback)
		{
			ix_callback = a_callback;
		}

		/// <summary>
		/// Attaches the overlay, whose device reports to this window itself, and starts the tic.
		/// </summary>
		public void Initialise (overlay a_overlay, ref PelnoVoVTXT a_sdk)
		{
			ix_overlay = a_overlay;
			iw_tic.Start ();
		}

		/// <summary>
		/// Stops the tic and closes the window.
		/// </summary>
		///	<param name="a_abort">The overlay passes false; the window closes alike either way.</param>
		public void Shutdown (bool a_abort)
		{
			// from another thread, such as the overlay's finalizer, the shutdown is posted to the
			// window's own thread, and dropped once Windows Forms has shut down
			if (InvokeRequired)
			{
				try
				{
					// BeginInvoke throws when the window handle is gone or not yet created; the
					// catch then drops the shutdown.
					BeginInvoke (new Action<bool> (Shutdown), a_abort);
				} catch
				{
				}
				return;
			}
			iw_tic.Stop ();
			Close ();
		}

		/// <summary>
		/// The tic: the callback updates the overlay, and the shown window its message text.
		/// </summary>
		private void cf_tic (object sender, EventArgs e)
		{
			// The callback runs before the text refresh, so the label shows the state after this
			// tic's callback.
			if (ix_callback != null)
			ix_callback (this, 0, 0);
			cf_showMessage ();
		}

		/// <summary>
		/// When shown, displays the overlay's current message text.
		/// </summary>
		private void cf_showMessage ()
		{
			if (Visible && ix_overlay != null)
			iw_message.Text = ix_overlay.eventText + Environment.NewLine + ix_overlay.commentText;
		}

		protected override void OnVisibleChanged (EventArgs e)
		{
			// Fills the label as soon as the window is shown rather than at the next tic, which
			// can be up to a second later.
			cf_showMessage ();
			base.OnVisibleChanged (e);
		}
	}
}
