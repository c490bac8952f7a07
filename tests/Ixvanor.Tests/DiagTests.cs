namespace Ixvanor.Tests;

[Collection("paths")]
public class DiagTests
{
    [Fact]
    public void Diagnostics_carry_the_window_and_the_end_of_the_log()
    {
        // The window lines come from this delegate, so the test sets its own instead of relying on
        // a real window.
        Diag.Window = () => new[] { "Screen: support" };
        Paths.Log("diag one");
        Paths.Log("diag two");
        Paths.Log("diag three");
        var lines = Diag.Lines(2);
        Assert.Contains("Screen: support", lines);
        // Each log line has a 20-character prefix ahead of the text, so [20..] leaves only the
        // logged message.
        Assert.Equal(("diag two", "diag three"), (lines[^2][20..], lines[^1][20..]));
        Assert.DoesNotContain(lines, l => l.EndsWith("diag one"));
    }
}
