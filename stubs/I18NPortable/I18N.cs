// Stand-in for the I18NPortable library: translations loaded from the app's embedded resources
// named "<anything>.Locales.<locale><extension>", read by the locale reader registered for the
// extension.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace I18NPortable
{
    public interface ILocaleReader
    {
        Dictionary<string, string> Read(Stream stream);
    }

    public interface II18N
    {
        string Locale { get; set; }
        string this[string key] { get; }
        II18N AddLocaleReader(ILocaleReader reader, string extension);
        II18N SetNotFoundSymbol(string symbol);
        II18N SetFallbackLocale(string locale);
        II18N SetLogger(Action<string> logger);
        II18N Init(Assembly assembly);
    }

    public class I18N : II18N
    {
        public static II18N Current { get; } = new I18N();

        readonly Dictionary<string, ILocaleReader> readers = new Dictionary<string, ILocaleReader>();
        readonly Dictionary<string, Dictionary<string, string>> locales = new Dictionary<string, Dictionary<string, string>>();
        Dictionary<string, string> texts = new Dictionary<string, string>();
        string notFoundSymbol = "?";
        string fallbackLocale;
        Action<string> log = _ => { };
        string locale;

        public string Locale
        {
            get => locale;
            set
            {
                var chosen = value != null && locales.ContainsKey(value) ? value : fallbackLocale;
                if (chosen != value)
                {
                    log($"I18N: no texts for locale '{value}', using '{chosen}'");
                }
                locale = chosen;
                texts = chosen != null && locales.TryGetValue(chosen, out var found) ? found : new Dictionary<string, string>();
            }
        }

        public string this[string key]
        {
            get
            {
                if (key != null && texts.TryGetValue(key, out var text))
                    return text;
                log($"I18N: key '{key}' not found in locale '{locale}'");
                return notFoundSymbol;
            }
        }

        public II18N AddLocaleReader(ILocaleReader reader, string extension)
        {
            readers[extension] = reader;
            return this;
        }

        public II18N SetNotFoundSymbol(string symbol)
        {
            notFoundSymbol = symbol;
            return this;
        }

        public II18N SetFallbackLocale(string locale)
        {
            fallbackLocale = locale;
            return this;
        }

        public II18N SetLogger(Action<string> logger)
        {
            log = logger ?? (_ => { });
            return this;
        }

        /// <summary>Reads every locale resource of the assembly, then selects the current culture's locale.</summary>
        public II18N Init(Assembly assembly)
        {
            locales.Clear();
            foreach (var name in assembly.GetManifestResourceNames())
            {
                var marker = name.LastIndexOf(".Locales.", StringComparison.Ordinal);
                var extension = readers.Keys.FirstOrDefault(e => name.EndsWith(e, StringComparison.OrdinalIgnoreCase));
                if (marker < 0 || extension == null)
                    continue;
                var start = marker + ".Locales.".Length;
                var localeName = name.Substring(start, name.Length - start - extension.Length);
                using var stream = assembly.GetManifestResourceStream(name);
                locales[localeName] = readers[extension].Read(stream);
                log($"I18N: loaded locale '{localeName}' from {name}");
            }
            Locale = locale ?? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            return this;
        }
    }
}
