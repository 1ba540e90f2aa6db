using System;

namespace psacommon
{
	public partial class PSAUtils
	{
		/// <summary>
		/// The Windows Installer object that the version helpers query (ProgID
		/// WindowsInstaller.Installer).
		/// </summary>
		private class WindowsInstaller : global::WindowsInstaller.InstallerObject
		{
		}
	}
}
