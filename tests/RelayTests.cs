/*
 * Runs the self-test through Main and expects exit code 0.
 */
using Xunit;

public class RelayTests
{
    [Fact]
    public void SelfTestRelaysBytesThroughTheBridge()
    {
        Assert.Equal(0, Program.Main(new[] { "--self-test" }));
    }
}
