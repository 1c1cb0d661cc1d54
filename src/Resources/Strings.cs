using System;
using System.Globalization;
using System.Resources;
using System.Windows.Markup;

namespace Ralsalio.Plugin.Resources;

/// <summary>Code-behind accessor (без сгенерированного Strings.Designer.cs).</summary>
public static class Localizer
{
    private static readonly ResourceManager RM =
        new("Ralsalio.Plugin.Resources.Strings", typeof(Localizer).Assembly);

    /// <summary>Прямой доступ по ключу; возвращает ключ как fallback.</summary>
    public static string Get(string key)
    {
        // A null or empty key comes back unchanged, so no null reference is raised.
        if (string.IsNullOrEmpty(key)) return key;
        try { return RM.GetString(key, CultureInfo.CurrentUICulture) ?? key; }
        catch { return key; }
    }

    /// <summary>Заменитель для string.Format(Get(key), args) — формат хранится в ресурсе.</summary>
    public static string Format(string key, params object[] args)
    {
        var fmt = Get(key);
        // A malformed format string or a mismatched argument count returns the unformatted text
        // instead of throwing.
        try { return string.Format(fmt, args); }
        catch { return fmt; }
    }
}

/// <summary>UI-extension для простого доступа в XAML: {loc:Loc Key=Foo}.</summary>
[MarkupExtensionReturnType(typeof(string))]
public class LocExtension : MarkupExtension
{
    public string Key { get; set; }
    public LocExtension() { }
    public LocExtension(string key) => Key = key;
    /// <summary>
    /// A null Key returns null.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => Localizer.Get(Key);
}
