/*
 * Checks pure rules that need no window: angle arithmetic on two wrapping scales and parsing of
 * device replies through ExtractValue.
 */
using Xunit;

namespace Zalvotra.Tests;

public class RulesTests
{
    [Fact]
    public void AngleHelper_WrapsAroundTheCircle()
    {
        // encoder, 0..4095
        Assert.Equal(196, AngleHelper.GetClockWiseAngleDiffFromTo4096(4000, 100));
        // Halfway along that 196-step arc is 4000 + 98 = 4098, which wraps to 2.
        Assert.Equal(2, AngleHelper.GetClockwiseMiddleAngle4096(4000, 100));
        Assert.Equal(4095, AngleHelper.NormalizeAngle4096(-1));
        // grip, wrapping at 1023
        Assert.Equal(33, AngleHelper.GetClockWiseAngleDiffFromTo1024(1000, 10));
        Assert.Equal(0, AngleHelper.NormalizeAngle1024(1023));
    }

    [Theory]
    [InlineData("")]
    [InlineData("NAK B RX I 12\n")]
    [InlineData("ACK G RX I ERROR\n")]
    [InlineData("ACK B FW I 1.0\n")]
    public void ExtractValue_RefusesWhatIsNotANumberAcknowledged(string response)
    {
        // An empty reply, a NAK, a non-numeric value and a decimal all fail as int, and the out
        // value is left at 0.
        Assert.False(SerialPortComManager.Instance().ExtractValue(response, out int value));
        Assert.Equal(0, value);
    }

    [Fact]
    public void ExtractValue_ReadsTheLastToken()
    {
        Assert.True(SerialPortComManager.Instance().ExtractValue("ACK B RX I 4021\n", out int angle));
        Assert.Equal(4021, angle);
        // The same firmware reply that fails as int succeeds through the string overload.
        Assert.True(SerialPortComManager.Instance().ExtractValue("ACK B FW I 1.0\n", out string version));
        Assert.Equal("1.0", version);
    }
}
