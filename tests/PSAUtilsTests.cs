/*
 * Expects PSAUtils.getPSAVersion to report version 12.0.18 on the test machine.
 */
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
		}
	}
}
