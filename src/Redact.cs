using System.Text.RegularExpressions;

namespace Ixvanor;

/// <summary>
/// Hides secrets in what a step reports (the agent's reasoning and the tool's result), which the
/// chat shows and saves as plain text: the value after a password, code, token or key label, and
/// long runs of letters and digits such as keys and tokens.
/// </summary>
public static class Redact
{
    static readonly Regex Labelled = new(@"(?i)\b(password|passcode|passwd|pin|otp|token|secret|api[ _-]?key)(\s*[:=]\s*)(""[^""]*""|«[^»]*»|\S+)");
    static readonly Regex Long = new(@"\b(?=[A-Za-z_-]*\d)(?=[\d_-]*[A-Za-z])[A-Za-z0-9_-]{32,}\b");

    public static string Apply(string text) => Long.Replace(Labelled.Replace(text, "$1$2•••"), "•••");
}
