/*
 * Stand-in for the CMS's LocalizationService: reads the CMS's lang XML files
 * (<languages><language id="en"> with nested elements, key "/a/b/c") from the embedded "lang/*.xml"
 * resources of the assemblies handed to it. A missing text falls back to English, then to the
 * caller's fallback.
 */
using System.Globalization;
using System.Reflection;
using System.Xml.Linq;

namespace EPiServer.Framework.Localization;

public class LocalizationService
{
    /// <summary>Language id, then key, then text.</summary>
    private readonly Dictionary<string, Dictionary<string, string>> _texts = new(StringComparer.OrdinalIgnoreCase);

    public LocalizationService(IEnumerable<Assembly> assemblies)
    {
        foreach (var assembly in assemblies)
        {
            foreach (var name in assembly.GetManifestResourceNames().Where(n => n.StartsWith("lang/", StringComparison.Ordinal) && n.EndsWith(".xml", StringComparison.Ordinal)))
            {
                using var stream = assembly.GetManifestResourceStream(name)!;
                foreach (var language in XDocument.Load(stream).Root!.Elements("language"))
                {
                    var id = (string?)language.Attribute("id") ?? string.Empty;
                    if (!_texts.TryGetValue(id, out var texts))
                    {
                        _texts[id] = texts = new(StringComparer.OrdinalIgnoreCase);
                    }

                    foreach (var leaf in language.Descendants().Where(e => !e.HasElements))
                    {
                        texts["/" + string.Join("/", leaf.AncestorsAndSelf().TakeWhile(e => e != language).Reverse().Select(e => e.Name.LocalName))] = leaf.Value;
                    }
                }
            }
        }
    }

    public string GetString(string path) => GetStringByCulture(path, path, CultureInfo.CurrentUICulture);

    public string GetStringByCulture(string path, string fallback, CultureInfo culture)
    {
        for (var current = culture; ; current = current.Parent)
        {
            if (_texts.TryGetValue(current.Name, out var texts) && texts.TryGetValue(path, out var text))
            {
                return text;
            }

            if (current.Equals(CultureInfo.InvariantCulture))
            {
                break;
            }
        }

        return _texts.TryGetValue("en", out var english) && english.TryGetValue(path, out var englishText) ? englishText : fallback;
    }
}
