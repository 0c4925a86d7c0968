// A stand-in for the device's soft keyboard, Microsoft.WindowsCE.Forms.InputPanel, for running on
// Mono: a desktop has no soft keyboard, so showing it covers nothing of the screen.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.WindowsCE.Forms
{
	/// <summary>
	/// The soft keyboard: Enabled shows or hides it, EnabledChanged tells when it did, and
	/// VisibleDesktop is the part of the screen it leaves uncovered (here all of it).
	/// </summary>
	public class InputPanel
	{
		private bool m_Enabled = false;

		public event EventHandler EnabledChanged;

		public bool Enabled
		{
			get { return m_Enabled; }
			set
			{
				if (m_Enabled == value)
					return;
				m_Enabled = value;
				if (EnabledChanged != null)
					EnabledChanged(this, EventArgs.Empty);
			}
		}

		public Rectangle VisibleDesktop
		{
			get { return Screen.PrimaryScreen.WorkingArea; }
		}
	}
}
