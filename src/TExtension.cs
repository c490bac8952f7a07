using System.Windows.Markup;

namespace Ixvanor;

/// <summary>
/// A visible string in XAML in the language in use: Text="{loc:T Upload}". The English in the markup
/// is both the fallback and the key of the translation.
/// </summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class TExtension : MarkupExtension
{
    /// <summary>
    /// This lets XAML write the key positionally as {loc:T Upload} and still round-trip it to Key.
    /// </summary>
    [ConstructorArgument("key")]
    public string Key { get; set; } = "";

    public TExtension() { }
    public TExtension(string key) { Key = key; }

    /// <summary>
    /// The string is looked up once, when the markup loads, so it does not follow later language
    /// changes.
    /// </summary>
    public override object ProvideValue(IServiceProvider sp) => L.T(Key);
}
