using System;
using System.Drawing;
using System.Windows.Forms;

namespace GallaVio.Library
{
	/// <summary>
	/// The about box: the product name, the component's version and its copyright.
	/// </summary>
	public class frmAbout : Form
	{
		public frmAbout(string productName)
		{
			Label lblInfo = new Label();
			lblInfo.Text = productName + "\r\nVersion " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3) + "\r\nCopyright (c) GallaVio. All rights reserved.";
			lblInfo.SetBounds(12, 12, 270, 60);

			Button btnOK = new Button();
			btnOK.Text = "OK";
			btnOK.DialogResult = DialogResult.OK;
			btnOK.SetBounds(207, 80, 75, 23);

			this.Text = "About " + productName;
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.StartPosition = FormStartPosition.CenterScreen;
			this.ClientSize = new Size(294, 115);
			// Enter presses OK, whose DialogResult closes the modal dialog.
			this.AcceptButton = btnOK;
			this.Controls.Add(lblInfo);
			this.Controls.Add(btnOK);
		}
	}
}
