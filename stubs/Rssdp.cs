// Stands in for the Rssdp SSDP client library: only what src/Server.cs uses. SearchAsync sends a
// real M-SEARCH to 239.255.255.250:1900 and collects the unicast replies for about 2 seconds.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Rssdp
{
  public class DiscoveredSsdpDevice
  {
    public string Usn { get; set; }
    public Uri DescriptionLocation { get; set; }
  }

  public class SsdpDeviceLocator : IDisposable
  {
    static readonly IPEndPoint MulticastGroup = new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900);
    const string SearchRequest = "M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\n" +
      "MAN: \"ssdp:discover\"\r\nMX: 1\r\nST: ssdp:all\r\n\r\n";

    Socket socket;

    /// <summary>Searches for all devices; a SocketException from sending reaches the caller.</summary>
    public async Task<IEnumerable<DiscoveredSsdpDevice>> SearchAsync()
    {
      // Nothing here checks for a disposed locator, so a search after Dispose opens a new socket
      // and runs as usual, whereas Rssdp's own SearchAsync throws ObjectDisposedException once the
      // locator has been disposed.
      socket?.Dispose();
      var udp = socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
      udp.Bind(new IPEndPoint(IPAddress.Any, 0));
      await udp.SendToAsync(Encoding.ASCII.GetBytes(SearchRequest), SocketFlags.None, MulticastGroup);

      var found = new Dictionary<string, DiscoveredSsdpDevice>();
      var buffer = new byte[8192];
      using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2)))
      {
        try
        {
          while (true)
          {
            var got = await udp.ReceiveFromAsync(buffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), timeout.Token);
            var device = Parse(Encoding.UTF8.GetString(buffer, 0, got.ReceivedBytes));
            if (device != null && !found.ContainsKey(device.Usn)) found[device.Usn] = device;
          }
        }
        catch (OperationCanceledException) { }
        catch (SocketException) { }
        catch (ObjectDisposedException) { }
      }
      return found.Values.ToList();
    }

    /// <summary>A device from a search response with USN and LOCATION headers, or null.</summary>
    static DiscoveredSsdpDevice Parse(string response)
    {
      var lines = response.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
      if (!lines[0].StartsWith("HTTP/1.1 200", StringComparison.OrdinalIgnoreCase)) return null;
      var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      foreach (var line in lines.Skip(1))
      {
        int colon = line.IndexOf(':');
        if (colon > 0) headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
      }
      if (!headers.TryGetValue("USN", out var usn) || !headers.TryGetValue("LOCATION", out var location)) return null;
      if (!Uri.TryCreate(location, UriKind.Absolute, out var uri)) return null;
      return new DiscoveredSsdpDevice { Usn = usn, DescriptionLocation = uri };
    }

    public void Dispose()
    {
      socket?.Dispose();
      socket = null;
    }
  }
}
