// Stands in for the public comics service: its API (series list, featured list) and its CDN
// (page images and colour metadata), serving a folder of series/issue/page-image folders.
using System.Net;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

class Cloud
{
    class SeriesInfo { public string title, publisher = "", blurb = ""; }
    class IssueInfo { public int? number; public string title = "", publishDate = ""; }

    readonly string root;

    public Cloud(string root, int port)
    {
        this.root = Path.GetFullPath(root);
        Shared.Serve("cloud", port, Handle);
        Console.WriteLine($"cloud http://localhost:{port} serving {this.root} (API /api/v1/cosmic, CDN /cdn)");
    }

    Reply Handle(HttpListenerRequest req, string[] p) => (req.HttpMethod, p) switch
    {
        ("GET", ["api", "v1", "cosmic", "comics", "v3"]) => Reply.Json(AllSeries()),
        ("GET", ["api", "v1", "cosmic", "featured", "v2"]) => Reply.Json(Featured()),
        ("GET", ["cdn", var series, var issue, "metadata.json"]) => Metadata(series, issue),
        ("GET", ["cdn", var series, var issue, var page]) => Page(series, issue, page),
        _ => null,
    };

    string[] Featured() => File.Exists(Path.Combine(root, "featured.txt"))
        ? File.ReadAllLines(Path.Combine(root, "featured.txt")).Select(l => l.Trim()).Where(l => l.Length > 0).ToArray() : [];

    Dictionary<string, object> AllSeries()
    {
        var all = new Dictionary<string, object>();
        foreach (var dir in Folders(root))
        {
            var id = Path.GetFileName(dir);
            var info = Load<SeriesInfo>(Path.Combine(dir, "series.json"));
            var issues = Folders(dir).Select((issueDir, index) =>
            {
                var meta = Load<IssueInfo>(Path.Combine(issueDir, "issue.json"));
                var name = Path.GetFileName(issueDir);
                var digits = Regex.Match(name, @"\d+").Value;
                var pages = Pages(issueDir);
                return new
                {
                    id = name,
                    number = meta.number ?? (digits.Length > 0 ? int.Parse(digits) : index + 1),
                    meta.title,
                    meta.publishDate,
                    pages = pages.Length,
                    previewColors = pages.Length > 0 ? Colors(pages[0]) : null,
                    filename = "",
                    path = "", // empty path: the app treats the issue as a public comic
                };
            }).OrderBy(i => i.number).ThenBy(i => i.id, StringComparer.Ordinal).ToArray();
            all[id] = new { id, title = info.title ?? id, info.publisher, info.blurb, issues };
        }
        return all;
    }

    Reply Metadata(string series, string issue) =>
        IssueDir(series, issue) is string dir ? Reply.Json(new { colors = Pages(dir).Select(Colors).ToArray() }) : null;

    Reply Page(string series, string issue, string page)
    {
        if (IssueDir(series, issue) is not string dir || !uint.TryParse(page, out uint i)) return null;
        var pages = Pages(dir);
        return i < pages.Length ? Reply.Image(File.ReadAllBytes(pages[i])) : null;
    }

    string IssueDir(string series, string issue)
    {
        if ((series + "/" + issue).Split('/', '\\').Any(s => s.Length == 0 || s.StartsWith('.'))) return null;
        var dir = Path.Combine(root, series, issue);
        return Directory.Exists(dir) ? dir : null;
    }

    static float[][] Colors(string page) => Shared.PageColors(Shared.Stamp(page), () => File.ReadAllBytes(page));

    static string[] Pages(string dir) =>
        Directory.GetFiles(dir).Where(Shared.IsImage).Order(StringComparer.Ordinal).ToArray();

    static IEnumerable<string> Folders(string dir) => Directory.GetDirectories(dir)
        .Where(d => !Path.GetFileName(d).StartsWith('.')).Order(StringComparer.Ordinal);

    static T Load<T>(string file) where T : new() =>
        File.Exists(file) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(file)) ?? new T() : new T();
}
