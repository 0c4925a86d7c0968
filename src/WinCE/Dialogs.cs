// A library of interop/native methods and utilities for .NET Compact Framework.
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace WinCE
{
	public class Dialogs
	{
		private static Form m_top;

		[DllImport("coredll.dll")]
		private static extern IntPtr GetCapture();

		[DllImport("coredll.dll")]
		private static extern bool SetForegroundWindow(IntPtr hwnd);

		private Dialogs()
		{
		}

		/// <summary>
		/// Briefly taking mouse capture and reading it back yields the control's window handle.
		/// </summary>
		private static IntPtr GetHwnd(Control control)
		{
			control.Capture = true;
			IntPtr hwnd = GetCapture();
			control.Capture = false;

			return hwnd;
		}

		// Show given form, making sure it gets focus.
public static void Activate(System.Windows.Forms.Form form)
        {
            // NOTE: In WinCE there is no such thing as a window titlebar.
            //  So we can't set the window caption and know it is in focus.
            //  This is a workaround to do so: we temporarily set capture and
            //  read it back, then we reset capture and set the foreground
            //  window to be the window that has capture.
            form.Capture = true;
            IntPtr hwnd = Dialogs.GetCapture();
            form.Capture = false;
           Dialogs.SetForegroundWindow(hwnd);
        }
 

		// Show given dialog, record the parent form for focus handling,
		// we will eventually close the dialog.
		public static void ShowDialog(Form dialog, Control parent)
		{
			Control control = parent.TopLevelControl;

			// Copy the title from the parent to the dialog.
			string title = control.Text;
			dialog.Text = title;

			// Remove the title from the parent.
			control.Text = "";

			// Register to see dialog change activation state
			dialog.Activated += new EventHandler(form_Activated);
			dialog.Closed += new System.EventHandler(form_Closed);

			// Remember which we are dealing with for focus management.
			m_top = dialog;

			// Run the dialog loop.
			dialog.ShowDialog();
			// form_Closed has already cleared m_top, so the parent becomes the window to keep in
			// front. The parent's top-level control must be a Form, or this cast throws.
			m_top = (Form)control;

			// Unregister.
			dialog.Activated -= new EventHandler(form_Activated);
			dialog.Closed -= new EventHandler(form_Closed);

			// Restore parent form title.
			control.Text = title;

			// API bug: for some reason the parent form needs to be activated
			// even though we never activated it in this control flow sequence.
			Activate((Form)control);
		}

		/// <summary>
		/// A nested ShowDialog replaces m_top. When an outer dialog becomes active, focus is handed
		/// to the innermost one.
		/// </summary>
		private static void form_Activated(object sender, EventArgs e)
		{
			// Sanity.
			if (m_top != null && sender != m_top)
				Activate(m_top);
		}

		private static void form_Closed(object sender, EventArgs e)
		{
			// Clearing m_top stops a closed dialog from being brought forward again.
			m_top = null;
		}
	}
}
