using System.Windows.Forms;

namespace psaobsolete
{
	/// <summary>
	/// Shows an error to the user in a message box.
	/// </summary>
	public class ErrorDialog
	{
		public static DialogResult Show(string text, string caption)
		{
			return MessageBox.Show(text, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
		}
	}
}
