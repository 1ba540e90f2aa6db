using System;
using psacommon;
using Xunit;

namespace Tests
{
	public class PSAUtilsTests
	{
		[Fact]
		public void PanelVersionComesFromTheInstalledProduct()
		{
			Assert.Equal(new Version(12, 0, 18), PSAUtils.getPSAVersion());
			Assert.True(PSAUtils.CheckPanelVersions(new[] { new Version(11, 5), new Version(12, 0) }));
			Assert.Throws<InvalidProgramException>(() => PSAUtils.checkPSAVersion(new Version(11, 0)));
		}
	}
}
