// Stand-in for the I18NPortable.JsonReader library: reads a locale file that is one flat JSON
// object of key/text pairs.
using System.Collections.Generic;
using System.IO;
using I18NPortable;
using Newtonsoft.Json;

namespace I18NPortable.JsonReader
{
    public class JsonKvpReader : ILocaleReader
    {
        public Dictionary<string, string> Read(Stream stream)
        {
            using var reader = new StreamReader(stream);
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(reader.ReadToEnd()) ?? new Dictionary<string, string>();
        }
    }
}
