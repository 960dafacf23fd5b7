// Stands in for the desktop companion media server: serves the comics (.cbz) and books (.epub)
// of one folder over HTTP, and answers the app's UDP broadcast and SSDP discovery.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

class Companion
{
    const string DeviceType = "urn:Norvinex:device:MediaServer:1";

    // JSON shapes: field names are exactly the app's (src/Comic.cs, src/Book.cs, src/Server.cs).
    class FileJson
    {
        public string id, filename, path;
        public long created;
        public float size, bookmark;
        public float[][] previewColors;
    }
    class ComicJson : FileJson { public string title, publishDate = ""; public int pages, number, pageCurrent; }
    class BookJson : FileJson { public bool hasCover; }
    class Folder
    {
        public string name;
        public int level, count;
        public string[] path;
        public List<string> files = new();
        public Dictionary<string, Folder> folders = new();
    }
    class Library
    {
        public Dictionary<string, ComicJson> comics = new();
        public Dictionary<string, BookJson> books = new();
        public Folder comicFolders, bookFolders;
        public double timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
        public string mediaServerUrl;
        [JsonIgnore] public Dictionary<string, string> files = new(); // id -> full path
    }

    readonly string root, url;
    readonly object scanLock = new();
    Library library;
    readonly ConcurrentDictionary<string, byte[]> covers = new();     // book covers by file stamp
    readonly ConcurrentDictionary<string, byte[][]> prepared = new(); // comic pages by id

    /// <param name="discovery">The ways it answers discovery: "broadcast", "ssdp", both or neither.</param>
    public Companion(string root, int port, string discovery)
    {
        this.root = Path.GetFullPath(root).TrimEnd('/');
        url = $"http://localhost:{port}";
        Shared.Serve("companion", port, Handle);
        try
        {
            var broadcast = JsonConvert.SerializeObject(new { ip = url });
            if (discovery.Contains("broadcast")) Answer("broadcast", Udp(15157), text => text.Trim('\0', ' ', '\r', '\n') == "NORVINEX" ? broadcast : null);
            if (discovery.Contains("ssdp"))
            {
                var ssdp = Udp(1900);
                foreach (var nic in new[] { IPAddress.Any, IPAddress.Loopback })
                {
                    var join = new MulticastOption(IPAddress.Parse("239.255.255.250"), nic);
                    try { ssdp.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, join); }
                    catch (SocketException e) when (e.SocketErrorCode == SocketError.AddressAlreadyInUse) { } // same interface
                }
                Answer("M-SEARCH", ssdp, SsdpAnswer);
            }
        }
        catch (SocketException e) { Console.Error.WriteLine($"companion: discovery not started: {e.Message}"); }
        Console.WriteLine($"companion {url} serving {this.root}");
    }

    Reply Handle(HttpListenerRequest req, string[] p) => (req.HttpMethod, p) switch
    {
        ("GET", []) => Reply.Json(Scan()),
        ("GET", ["comics", "download", var id]) => Prepare(id),
        ("GET", ["comics", "download", var id, var i]) => Page(id, i),
        ("POST", ["comics", "download", var id, "done"]) => Find(id, true) == null ? null : Release(id),
        ("POST", ["comics", "close"]) => Release(null),
        ("GET", ["comics", "colors", var id]) => Colors(id),
        ("POST", ["comics", "downloaded"]) => Downloaded(req),
        ("GET", ["comics", "thumbnail", var id]) =>                  // a comic's first page or a book's cover
            Find(id, true) != null ? Page(id, "0") : Find(id, false) is string f && CoverOf(f) is byte[] cover ? Reply.Image(cover) : null,
        ("GET", ["books", "download", var id]) => Find(id, false) is string f ? Reply.Json(BookText.Chapters(f)) : null,
        _ => null,
    };

    /// <summary>Reads all pages of a comic into memory for the downloads that follow.</summary>
    Reply Prepare(string id)
    {
        if (Find(id, true) is not string file) return null;
        using var zip = ZipFile.OpenRead(file);
        prepared[id] = PageNames(zip).Select(n => Read(zip, n)).ToArray();
        return Reply.Ok;
    }

    /// <summary>Forgets one prepared comic, or all of them.</summary>
    Reply Release(string id)
    {
        if (id == null) prepared.Clear(); else prepared.TryRemove(id, out _);
        return Reply.Ok;
    }

    Reply Page(string id, string index)
    {
        if (Find(id, true) is not string file || !int.TryParse(index, out int i) || i < 0) return null;
        if (prepared.TryGetValue(id, out var pages)) return i < pages.Length ? Reply.Image(pages[i]) : null;
        using var zip = ZipFile.OpenRead(file);
        var names = PageNames(zip);
        return i < names.Count ? Reply.Image(Read(zip, names[i])) : null;
    }

    Reply Colors(string id)
    {
        if (Find(id, true) is not string file) return null;
        using var zip = ZipFile.OpenRead(file);
        var stamp = Shared.Stamp(file);
        return Reply.Json(PageNames(zip).Select(n => Shared.PageColors(stamp + "|" + n, () => Read(zip, n))).ToArray());
    }

    Reply Downloaded(HttpListenerRequest req)
    {
        string[] ids;
        try { ids = JsonConvert.DeserializeObject<string[]>(new StreamReader(req.InputStream).ReadToEnd()) ?? []; }
        catch (JsonException) { return new Reply(400); }
        Console.Error.WriteLine($"companion: app reports {ids.Length} downloaded: {string.Join(", ", ids)}");
        return Reply.Ok;
    }

    /// <summary>The file of a comic (or book) id, rescanning once if the id is not known yet.</summary>
    string Find(string id, bool comic)
    {
        bool Has(Library l) => comic ? l.comics.ContainsKey(id) : l.books.ContainsKey(id);
        var lib = library is Library known && Has(known) ? known : Scan();
        return Has(lib) ? lib.files[id] : null;
    }

    Library Scan()
    {
        lock (scanLock)
        {
            var lib = new Library { mediaServerUrl = url };
            lib.comicFolders = Tree(lib, root, 0, [], ".cbz");
            lib.bookFolders = Tree(lib, root, 0, [], ".epub");
            return library = lib;
        }
    }

    /// <summary>The folder tree of one kind of file; ancestors excludes the root and the folder itself.</summary>
    Folder Tree(Library lib, string dir, int level, string[] ancestors, string ext)
    {
        var folder = new Folder { name = Path.GetFileName(dir), level = level, path = ancestors };
        Func<string, bool> visible = f => !Path.GetFileName(f).StartsWith('.');
        foreach (var file in Directory.GetFiles(dir).Where(visible).Order(StringComparer.Ordinal))
        {
            if (!file.EndsWith(ext, StringComparison.OrdinalIgnoreCase)) continue;
            var id = ext == ".cbz" ? AddComic(lib, file) : AddBook(lib, file);
            if (id != null) folder.files.Add(id);
        }
        var childPath = level == 0 ? ancestors : [.. ancestors, folder.name];
        foreach (var sub in Directory.GetDirectories(dir).Where(visible).Order(StringComparer.Ordinal))
        {
            var child = Tree(lib, sub, level + 1, childPath, ext);
            if (child.count > 0) folder.folders[child.name] = child;
        }
        folder.count = folder.files.Count + folder.folders.Values.Sum(f => f.count);
        return folder;
    }

    string AddComic(Library lib, string file)
    {
        try
        {
            using var zip = ZipFile.OpenRead(file);
            var names = PageNames(zip);
            var comic = Fill(lib, file, new ComicJson { title = Path.GetFileNameWithoutExtension(file), pages = names.Count });
            if (names.Count > 0)
                comic.previewColors = Shared.PageColors(Shared.Stamp(file) + "|" + names[0], () => Read(zip, names[0]));
            return (lib.comics[comic.id] = comic).id;
        }
        catch (InvalidDataException e)
        {
            Console.Error.WriteLine($"companion: skipping {file}: {e.Message}");
            return null;
        }
    }

    string AddBook(Library lib, string file)
    {
        var cover = CoverOf(file);
        var book = Fill(lib, file, new BookJson { hasCover = cover != null });
        if (cover != null) book.previewColors = Shared.PageColors(Shared.Stamp(file) + "|cover", () => cover);
        return (lib.books[book.id] = book).id;
    }

    /// <summary>Sets the fields every library file has; the id comes from the path relative to the root.</summary>
    T Fill<T>(Library lib, string file, T json) where T : FileJson
    {
        var info = new FileInfo(file);
        json.path = Path.GetRelativePath(root, file).Replace('\\', '/');
        json.id = Shared.Id(json.path);
        json.filename = info.Name;
        json.size = info.Length;
        json.created = new DateTimeOffset(info.CreationTimeUtc).ToUnixTimeMilliseconds();
        lib.files[json.id] = file;
        return json;
    }

    byte[] CoverOf(string book)
    {
        var cover = covers.GetOrAdd(Shared.Stamp(book), _ =>
        {
            try { return BookText.Cover(book) ?? []; }
            catch (Exception e)
            {
                Console.Error.WriteLine($"companion: cannot read {book}: {e.Message}");
                return [];
            }
        });
        return cover.Length > 0 ? cover : null;
    }

    /// <summary>The page entries of a .cbz: its images, sorted by name.</summary>
    static List<string> PageNames(ZipArchive zip) => zip.Entries
        .Where(e => e.Length > 0 && Shared.IsImage(e.FullName) && !e.FullName.StartsWith("__MACOSX/"))
        .Select(e => e.FullName).Order(StringComparer.Ordinal).ToList();

    static byte[] Read(ZipArchive zip, string name)
    {
        using var stream = zip.GetEntry(name).Open();
        var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }

    static Socket Udp(int port)
    {
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { EnableBroadcast = true };
        socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        socket.Bind(new IPEndPoint(IPAddress.Any, port));
        return socket;
    }

    /// <summary>Answers each datagram with reply(its text) sent back to the sender; null = no answer.</summary>
    static void Answer(string name, Socket socket, Func<string, string> reply) => Task.Run(async () =>
    {
        var buffer = new byte[4096];
        while (true)
        {
            try
            {
                var got = await socket.ReceiveFromAsync(buffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0));
                if (reply(Encoding.UTF8.GetString(buffer, 0, got.ReceivedBytes)) is not string answer) continue;
                await socket.SendToAsync(Encoding.UTF8.GetBytes(answer), SocketFlags.None, got.RemoteEndPoint);
                Console.Error.WriteLine($"companion: answered {name} from {got.RemoteEndPoint}");
            }
            catch (Exception e) { Console.Error.WriteLine($"companion: {name}: {e.Message}"); }
        }
    });

    /// <summary>The SSDP response to an M-SEARCH for all devices, root devices or this device type.</summary>
    string SsdpAnswer(string request)
    {
        var st = Regex.Match(request, @"^ST:[ \t]*(.*?)\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase).Groups[1].Value;
        if (!request.StartsWith("M-SEARCH * HTTP/1.1") || st is not ("ssdp:all" or "upnp:rootdevice" or DeviceType)) return null;
        var uuid = new Guid(SHA1.HashData(Encoding.UTF8.GetBytes(root))[..16]);
        return $"HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=1800\r\nEXT:\r\nLOCATION: {url}/\r\n" +
            $"SERVER: Linux UPnP/1.0 StandInServers/1.0\r\nST: {(st == "ssdp:all" ? DeviceType : st)}\r\n" +
            $"USN: uuid:{uuid}::{DeviceType}\r\n\r\n";
    }
}
