// Stand-in for the JsonMasking package, which is not served here: masks the values of the named
// properties in a JSON text. Path rules: "pin" masks every pin property at any depth, "a.pin" only pin
// properties directly within an "a" property, "*.pin" every pin property that is not at the root.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace JsonMasking
{
    public static class JsonMasking
    {
        public static string MaskFields(string json, string[] blacklist, string mask)
        {
            var root = JToken.Parse(json);
            var patterns = blacklist.Select(field => field.Split('.')).ToList();
            foreach (var property in (root as JContainer)?.Descendants().OfType<JProperty>().ToList() ?? new List<JProperty>())
            {
                var path = PropertyPath(property);
                if (patterns.Any(pattern => Matches(path, pattern)))
                    property.Value = mask;
            }

            return root.ToString();
        }

        private static List<string> PropertyPath(JProperty property)
        {
            var path = new List<string>();
            for (JToken token = property; token != null; token = token.Parent)
            {
                if (token is JProperty named)
                    path.Insert(0, named.Name);
            }

            return path;
        }

        private static bool Matches(List<string> path, string[] pattern)
        {
            if (pattern.Length > path.Count)
                return false;
            var offset = path.Count - pattern.Length;
            return pattern.Select((segment, i) => segment == "*" || string.Equals(segment, path[offset + i], StringComparison.OrdinalIgnoreCase)).All(x => x);
        }
    }
}
