// Stand-in for UnityEngine.Networking: web requests over HTTP (HttpClient), local paths and
// file:// URLs, run on worker threads and awaited by coroutines like Unity's.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
  public class UnityWebRequest : IDisposable
  {
    static readonly HttpClient http = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

    readonly CancellationTokenSource abort = new CancellationTokenSource();
    readonly Dictionary<string, string> headers = new Dictionary<string, string>();
    byte[] upload;

    public string url;
    public string method = "GET";
    public bool useHttpContinue = true;
    /// <summary>Seconds; 0 waits for ever.</summary>
    public int timeout;
    public DownloadHandler downloadHandler;
    public long responseCode { get; private set; }
    public string error { get; private set; }
    public bool isNetworkError { get; private set; }
    public bool isHttpError => responseCode >= 400;

    public UnityWebRequest(string url) { this.url = url; }

    public static UnityWebRequest Get(string url) => new UnityWebRequest(url) { downloadHandler = new DownloadHandlerBuffer() };

    public static UnityWebRequest Put(string url, string bodyData) =>
      new UnityWebRequest(url) { method = "PUT", upload = Encoding.UTF8.GetBytes(bodyData), downloadHandler = new DownloadHandlerBuffer() };

    public void SetRequestHeader(string name, string value) => headers[name] = value;

    public UnityWebRequestAsyncOperation SendWebRequest()
    {
      var operation = new UnityWebRequestAsyncOperation { webRequest = this };
      Task.Run(async () =>
      {
        try
        {
          await Run();
        }
        catch (Exception e)
        {
          isNetworkError = true;
          error = abort.IsCancellationRequested ? "Request aborted" : e is OperationCanceledException ? "Request timeout" : "Cannot connect to destination host";
          downloadHandler?.Finish(null);
        }
        operation.isDone = true;
      });
      return operation;
    }

    async Task Run()
    {
      if (!url.StartsWith("http:") && !url.StartsWith("https:"))
      {
        var path = url.StartsWith("file:") ? new Uri(url).LocalPath : url;
        var bytes = await File.ReadAllBytesAsync(path, abort.Token);
        responseCode = 200;
        downloadHandler?.Finish(bytes);
        return;
      }
      using (var cancel = CancellationTokenSource.CreateLinkedTokenSource(abort.Token))
      using (var request = new HttpRequestMessage(new HttpMethod(method), url))
      {
        if (timeout > 0) cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
        if (upload != null)
        {
          request.Headers.ExpectContinue = useHttpContinue;
          request.Content = new ByteArrayContent(upload);
          if (headers.TryGetValue("Content-Type", out var type)) request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(type);
        }
        foreach (var header in headers)
        {
          if (header.Key != "Content-Type") request.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }
        using (var response = await http.SendAsync(request, cancel.Token))
        {
          var bytes = await response.Content.ReadAsByteArrayAsync(cancel.Token);
          responseCode = (long)response.StatusCode;
          if (isHttpError) error = "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase;
          downloadHandler?.Finish(bytes);
        }
      }
    }

    public void Abort() => abort.Cancel();

    public void Dispose()
    {
      abort.Cancel();
      downloadHandler?.Dispose();
    }
  }

  public class UnityWebRequestAsyncOperation : AsyncOperation
  {
    public UnityWebRequest webRequest;
  }

  public abstract class DownloadHandler : IDisposable
  {
    public byte[] data { get; protected set; }
    public string text => data == null ? null : Encoding.UTF8.GetString(data);

    /// <summary>Called on the request's worker thread with the body, or null when nothing arrived.</summary>
    internal virtual void Finish(byte[] body) => data = body;

    public virtual void Dispose() { }
  }

  public class DownloadHandlerBuffer : DownloadHandler { }

  /// <summary>Writes the body to a file (creating its folder), an HTTP error's body too; a request that got no reply writes nothing.</summary>
  public class DownloadHandlerFile : DownloadHandler
  {
    readonly string path;
    /// <summary>
    /// Never read in this stub, so nothing is removed on abort; in Unity, setting it deletes the
    /// partly downloaded file when the request is aborted.
    /// </summary>
    public bool removeFileOnAbort;

    public DownloadHandlerFile(string path) { this.path = path; }

    internal override void Finish(byte[] body)
    {
      if (body == null) return;
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      File.WriteAllBytes(path, body);
    }
  }

  public class DownloadHandlerTexture : DownloadHandler
  {
    string name;
    public Texture2D texture { get; private set; }

    /// <summary>
    /// The readable argument is ignored and no name is kept here; in Unity it decides whether the
    /// downloaded texture's pixels stay readable by scripts.
    /// </summary>
    public DownloadHandlerTexture(bool readable) { }

    internal DownloadHandlerTexture(string name) { this.name = name; }

    internal override void Finish(byte[] body)
    {
      data = body;
      if (body != null) texture = Texture2D.Decode(body, name);
    }

    public static Texture2D GetContent(UnityWebRequest www) => ((DownloadHandlerTexture)www.downloadHandler).texture;
  }

  public static class UnityWebRequestTexture
  {
    public static UnityWebRequest GetTexture(string uri) => new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerTexture(uri) };
  }
}
