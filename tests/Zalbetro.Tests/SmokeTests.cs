using Xunit;

namespace Zalbetro.Tests;

public class SmokeTests
{
	[Fact]
	public void Clamp() => Assert.Equal(3, Math.Clamp(5, 0, 3));
}
