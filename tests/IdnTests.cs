/*
 * Checks that Idn turns a host name into its xn-- form and back, and that a leading * label
 * becomes _ and back.
 */
using welratix.idna;
using Xunit;

namespace Tests
{
	public class IdnTests
	{
		[Fact]
		public void ConvertsBothWays()
		{
			Assert.Equal("xn--bcher-kva.example", Idn.ToAscii("bücher.example"));
			Assert.Equal("bücher.example", Idn.ToUnicode("xn--bcher-kva.example"));
		}

		[Fact]
		public void WildcardLabelBecomesUnderscoreAndBack()
		{
			Assert.Equal("_.xn--bcher-kva.example", Idn.ToAscii("*.bücher.example"));
			Assert.Equal("*.bücher.example", Idn.ToUnicode("_.xn--bcher-kva.example"));
		}
	}
}
