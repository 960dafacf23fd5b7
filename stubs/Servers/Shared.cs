// Shared by the stand-in servers (desktop companion, cloud API + CDN): the page colour rule,
// image helpers and a tiny HttpListener loop.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using StbImageSharp;

record Reply(int Status, string Type = null, byte[] Body = null)
{
    public static readonly Reply Ok = new(200);
    public static readonly Reply NotFound = new(404);
    public static Reply Json(object value) =>
        new(200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value)));
    public static Reply Image(byte[] bytes) => new(200, Shared.ImageType(bytes), bytes);
}

static class Shared
{
    public static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".gif", ".bmp" };
    static readonly ConcurrentDictionary<string, float[][]> colorCache = new();

    public static bool IsImage(string name) => ImageExtensions.Contains(Path.GetExtension(name).ToLowerInvariant());

    /// <summary>First 16 hex characters of the SHA-1 of the text: stable ids for paths.</summary>
    public static string Id(string text) =>
        Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(text)))[..16].ToLowerInvariant();

    /// <summary>The image's MIME type, from its first bytes.</summary>
    public static string ImageType(byte[] b) => b switch
    {
        [0x89, (byte)'P', (byte)'N', (byte)'G', ..] => "image/png",
        [0xFF, 0xD8, 0xFF, ..] => "image/jpeg",
        [(byte)'G', (byte)'I', (byte)'F', ..] => "image/gif",
        [(byte)'B', (byte)'M', ..] => "image/bmp",
        _ => "application/octet-stream",
    };

    /// <summary>
    /// The colour rule: the average RGB (0..1) of the top-left, top-right, bottom-left and
    /// bottom-right quadrants of the page, in that order (a middle row or column counts as bottom
    /// or right). An image that cannot be decoded gives mid grey. Cached under key, which must
    /// change when the file does.
    /// </summary>
    public static float[][] PageColors(string key, Func<byte[]> load) => colorCache.GetOrAdd(key, _ =>
    {
        try
        {
            var img = ImageResult.FromMemory(load(), ColorComponents.RedGreenBlue);
            int w = img.Width, h = img.Height;
            var sums = new double[4, 4]; // per quadrant: red, green, blue, pixel count
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int q = (y < h / 2 ? 0 : 2) + (x < w / 2 ? 0 : 1), i = (y * w + x) * 3;
                    for (int c = 0; c < 3; c++) sums[q, c] += img.Data[i + c];
                    sums[q, 3]++;
                }
            return Enumerable.Range(0, 4).Select(q => Enumerable.Range(0, 3)
                .Select(c => (float)Math.Round(sums[q, c] / Math.Max(1, sums[q, 3]) / 255, 4)).ToArray()).ToArray();
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"colours: cannot decode {key}: {e.Message}");
            return Enumerable.Range(0, 4).Select(_ => new[] { 0.5f, 0.5f, 0.5f }).ToArray();
        }
    });

    /// <summary>A cache key that changes whenever the file does.</summary>
    public static string Stamp(string file)
    {
        var info = new FileInfo(file);
        return $"{info.FullName}|{info.Length}|{info.LastWriteTimeUtc.Ticks}";
    }

    /// <summary>Serves http://localhost:port/ until the process ends; one stderr line per request.</summary>
    public static void Serve(string name, int port, Func<HttpListenerRequest, string[], Reply> handle)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://localhost:{port}/");
        listener.Start();
        new Thread(() => { while (true) ThreadPool.QueueUserWorkItem(Respond, listener.GetContext(), false); }).Start();

        void Respond(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var parts = req.Url.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString);
            Reply reply;
            try { reply = handle(req, parts.ToArray()) ?? Reply.NotFound; }
            catch (Exception e) { Console.Error.WriteLine($"{name}: error: {e}"); reply = new Reply(500); }
            Console.Error.WriteLine($"{name}: {req.HttpMethod} {req.Url.PathAndQuery} -> {reply.Status} ({reply.Body?.Length ?? 0} B)");
            try
            {
                ctx.Response.StatusCode = reply.Status;
                if (reply.Type != null) ctx.Response.ContentType = reply.Type;
                ctx.Response.Close(reply.Body ?? [], willBlock: true);
            }
            catch (Exception e) { Console.Error.WriteLine($"{name}: client went away: {e.Message}"); }
        }
    }
}
