// A small stand-in for the Econfig library, written from its callers: reads TAB-indented "key value" lines into
// Microsoft.Extensions.Configuration keys joined with ':'.
using System.Globalization;
using Microsoft.Extensions.Configuration;

namespace Econfig;

public sealed class EconfigConfigurationSource(string path) : IConfigurationSource
{
    public IConfigurationProvider Build(IConfigurationBuilder builder) => new Provider(path);

    private sealed class Provider(string path) : ConfigurationProvider
    {
        public override void Load()
        {
            var data = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
            // Containers of the lines at each depth; Items counts array items, -1 for a section.
            var open = new List<(string Path, int Items)> { ("", -1) };
            // The line above: Opens is null for a value, false for a section key, true for "key [".
            (string Path, bool? Opens) last = ("", null);
            var number = 0;
            foreach (var line in File.ReadAllLines(path))
            {
                number++;
                var text = line.TrimStart('\t');
                var depth = line.Length - text.Length;
                text = text.TrimEnd();
                if (text.Length == 0 || text.TrimStart().StartsWith('#'))
                    continue;
                if (char.IsWhiteSpace(text[0]))
                    throw Error("indent with TAB characters only");
                if (depth > open.Count || depth == open.Count && last.Opens is null)
                    throw Error("indented deeper than the line above allows");
                if (depth == open.Count)
                {
                    open.Add((last.Path, last.Opens == true ? 0 : -1));
                    data[last.Path] = null;
                }
                open.RemoveRange(depth + 1, open.Count - depth - 1);
                var (parent, items) = open[depth];
                string key, value;
                if (items >= 0)
                {
                    open[depth] = (parent, items + 1);
                    (key, value) = (items.ToString(CultureInfo.InvariantCulture), text);
                }
                else
                {
                    var space = text.IndexOf(' ');
                    (key, value) = space < 0 ? (text, "") : (text[..space], text[space..].Trim());
                }
                var full = parent.Length == 0 ? key : parent + ":" + key;
                if (data.ContainsKey(full))
                    throw Error($"repeated key '{key}'");
                last = (full, items >= 0 ? null : value switch { "" => false, "[" => true, _ => null });
                data[full] = last.Opens switch { false => null, true => "[]", _ => value };
            }
            Data = data;

            FormatException Error(string message) => new($"{path} line {number}: {message}.");
        }
    }
}
