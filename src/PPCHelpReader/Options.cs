/*
 * Loads the work folder, the search-index choice and seven on/off flags from one registry key into
 * a dialog, and on OK writes them back to the same key under the same value names. The constructor
 * opens the key with CreateSubKey, so a first run creates the key and every control starts from
 * its default. Cancel only closes with DialogResult.Cancel; nothing is written unless btnOK_Click
 * runs.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using OpenNETCF.Win32;

namespace PPCHelpReader
{
	/// <summary>
	/// File > Options: the settings the reader reads under CurrentUser\Software\PPCHelpReader.NET
	/// (LoadParams and OpenHelpFile), shown with the same defaults and written back on OK.
	/// </summary>
	public class Options : System.Windows.Forms.Form
	{
		private const string KeyName = @"Software\PPCHelpReader.NET";

		/// <summary>
		/// The 0/1 values, each with its check box's text and default
		/// </summary>
		private static readonly string[,] Flags =
		{
			{ "WipeTempDir", "Wipe the work folder", "0" },
			{ "AllowCHB", "Use the quick-load cache (.msh)", "1" },
			{ "RemoveScriptTags", "Remove scripts", "0" },
			{ "RemoveXMLTags", "Remove XML tags", "0" },
			{ "RemoveDisplayNone", "Remove display:none parts", "0" },
			{ "UseHTTPDecode", "HTTP-decode pages", "0" },
			{ "IgnoreImages", "Ignore images", "0" },
		};

		private TextBox txtTempDir;
		private ComboBox cmbCreateSearch;
		/// <summary>
		/// One check box per Flags row, in the same order, so index i in both arrays names the same
		/// registry value.
		/// </summary>
		private CheckBox[] chkFlags;

		public Options()
		{
			RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyName);

			Label lblTempDir = new Label();
			lblTempDir.Location = new Point(4, 6);
			lblTempDir.Size = new Size(80, 20);
			lblTempDir.Text = "Work folder";
			txtTempDir = new TextBox();
			txtTempDir.Name = "TempDir";
			txtTempDir.Location = new Point(88, 4);
			txtTempDir.Size = new Size(148, 20);
			txtTempDir.Text = Convert.ToString(key.GetValue("TempDir", @"\Temp"));

			Label lblCreateSearch = new Label();
			lblCreateSearch.Location = new Point(4, 32);
			lblCreateSearch.Size = new Size(80, 20);
			lblCreateSearch.Text = "Search index";
			cmbCreateSearch = new ComboBox();
			cmbCreateSearch.Name = "CreateSearch";
			cmbCreateSearch.DropDownStyle = ComboBoxStyle.DropDownList;
			cmbCreateSearch.Location = new Point(88, 30);
			cmbCreateSearch.Size = new Size(148, 20);
			cmbCreateSearch.Items.AddRange(new object[] { "Build and save", "Build", "None" });
			// A missing value defaults to 1 (Build). A stored value outside 0..2 falls back to 2
			// (None) instead of making SelectedIndex throw. The list index is what gets stored, so
			// reordering the three items changes what saved numbers mean.
			int search = Convert.ToInt32(key.GetValue("CreateSearch", 1));
			cmbCreateSearch.SelectedIndex = search >= 0 && search <= 2 ? search : 2;

			Controls.Add(lblTempDir);
			Controls.Add(txtTempDir);
			Controls.Add(lblCreateSearch);
			Controls.Add(cmbCreateSearch);

			chkFlags = new CheckBox[Flags.GetLength(0)];
			for (int i = 0; i < chkFlags.Length; i++)
			{
				chkFlags[i] = new CheckBox();
				chkFlags[i].Name = Flags[i, 0];
				chkFlags[i].Text = Flags[i, 1];
				// Rows start at y 58 and are 24 pixels apart, so the seventh box sits at 58 + 6 *
				// 24 = 202, above the buttons at 232.
				chkFlags[i].Location = new Point(4, 58 + i * 24);
				chkFlags[i].Size = new Size(232, 22);
				// The default is the third Flags column parsed as an int. Any nonzero stored value
				// counts as checked: a stored 2 shows checked and is written back as 1.
				chkFlags[i].Checked = Convert.ToInt32(key.GetValue(Flags[i, 0], Convert.ToInt32(Flags[i, 2]))) != 0;
				Controls.Add(chkFlags[i]);
			}
			key.Close();

			Button btnOK = new Button();
			btnOK.Name = "OK";
			btnOK.Text = "OK";
			btnOK.Location = new Point(40, 232);
			btnOK.Size = new Size(76, 26);
			btnOK.Click += new EventHandler(btnOK_Click);
			Button btnCancel = new Button();
			btnCancel.Text = "Cancel";
			btnCancel.Location = new Point(124, 232);
			btnCancel.Size = new Size(76, 26);
			btnCancel.DialogResult = DialogResult.Cancel;
			Controls.Add(btnOK);
			Controls.Add(btnCancel);
			AcceptButton = btnOK;
			CancelButton = btnCancel;

			ClientSize = new Size(240, 268);
			MaximizeBox = false;
			MinimizeBox = false;
			Text = "Options";
		}

		/// <summary>
		/// Writes every value where the reader reads it, then closes.
		/// </summary>
		private void btnOK_Click(object sender, EventArgs e)
		{
			RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyName);
			key.SetValue("TempDir", txtTempDir.Text.Trim());
			key.SetValue("CreateSearch", cmbCreateSearch.SelectedIndex);
			for (int i = 0; i < chkFlags.Length; i++)
				key.SetValue(Flags[i, 0], chkFlags[i].Checked ? 1 : 0);
			key.Close();

			// OK has no DialogResult of its own, so it is set here after the registry write; this
			// lets a ShowDialog caller see OK.
			DialogResult = DialogResult.OK;
			Close();
		}
	}
}
