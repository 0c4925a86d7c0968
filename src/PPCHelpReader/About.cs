/*
 * Builds a fixed-size dialog showing the program name, the running assembly's version and an OK
 * button. That button is both the AcceptButton and carries DialogResult.OK, so Enter or a click
 * ends a modal ShowDialog with OK.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace PPCHelpReader
{
	/// <summary>
	/// Help > About: the program's name and version
	/// </summary>
	public class About : System.Windows.Forms.Form
	{
		public About()
		{
			Label lblName = new Label();
			lblName.Location = new Point(10, 20);
			lblName.Size = new Size(220, 24);
			lblName.Font = new Font(Font.FontFamily, 12, FontStyle.Bold);
			lblName.Text = "PPCHelpReader.NET";

			Label lblVersion = new Label();
			lblVersion.Location = new Point(10, 50);
			lblVersion.Size = new Size(220, 40);
			lblVersion.Text = "Version " + Assembly.GetExecutingAssembly().GetName().Version.ToString(3)
				+ "\nA reader for .chm and .hxs help files";

			Button btnOK = new Button();
			btnOK.Location = new Point(80, 110);
			btnOK.Size = new Size(80, 24);
			btnOK.Text = "OK";
			btnOK.DialogResult = DialogResult.OK;

			Controls.Add(lblName);
			Controls.Add(lblVersion);
			Controls.Add(btnOK);
			AcceptButton = btnOK;
			ClientSize = new Size(240, 150);
			MaximizeBox = false;
			MinimizeBox = false;
			Text = "About";
		}
	}
}
