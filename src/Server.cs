/*
 * Finds the desktop companion that serves media, syncs books and comics from it into the shared
 * state, and loads the public comic catalogue from the web API. Discovery has three paths: a
 * companion file written for a wired connection, a UDP broadcast to every local subnet whose
 * replies a background task reads, and an SSDP search. Each path only sets mediaServerUrl. Update
 * sees the first non-empty URL and starts SyncMedia once, and a failed sync clears the URL and the
 * synced flag and starts discovery again.
 */
using Newtonsoft.Json;
using Rssdp;
using Sentry;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

public class Server : MonoBehaviour
{
    public bool testLocalApi;

    private bool LOG = true;
    private int SERVER_PORT = 15157;

    private List<string> ips;
    private State state;
    private UdpClient client;
    /// <summary>
    /// Set once a sync has started for the current URL, so Update starts only one SyncMedia for
    /// each discovered companion.
    /// </summary>
    private bool synced;
    /// <summary>
    /// Added to each sync request as the v query value so consecutive requests differ; a value of 3
    /// gives the path /?v=3.
    /// </summary>
    private int requestIndex;
    /// <summary>
    /// Written by the background listener, the wired check and the SSDP check, and read by Update
    /// to start a sync.
    /// </summary>
    private string mediaServerUrl;
    private string serverUrl = "https://api.media-library.example/v1/cosmic";
    /// <summary>
    /// SSDP results from the first search, reused by later searches until a failed sync clears
    /// them.
    /// </summary>
    private IEnumerable<DiscoveredSsdpDevice> ssdpDevices;

    void Awake()
    {
        try
        {
            SentrySdk.Init("YOUR_SENTRY_DSN");
        }
        catch
        {
            Debug.Log("Error starting Sentry.");
        }

        // testLocalApi points the catalogue API at a local endpoint before the URL is handed to
        // the state.
        if (testLocalApi)
        {
            serverUrl = "http://localhost:51934/api/v1/cosmic";
        }
        state = State.Instance;
        state.ServerUrlSet(serverUrl);
        StartCoroutine(InitDiscovery());

        // Putting the headset on searches again when the state has no companion URL, and resyncs
        // otherwise.
        OVRManager.HMDMounted += OnHMDMounted;
    }

    void OnHMDMounted()
    {
        if (string.IsNullOrEmpty(state.mediaServerUrl)) { DiscoverCompanion(); }
        else { StartCoroutine(SyncMedia()); }
    }

    void OnDestroy()
    {
        OVRManager.HMDMounted -= OnHMDMounted;
        // Ends the broadcast listener, which waits in Receive.
        client?.Close();
    }

    void Start()
    {
        StartCoroutine(GetFeaturedComics());
    }

    void Update()
    {
        if (!synced && !string.IsNullOrEmpty(mediaServerUrl))
        {
            StartCoroutine(SyncMedia());
            synced = true;
        }
    }

    void Log(string message)
    {
        if (!LOG) { return; }
        Debug.Log("[Server] " + message);
    }

    IEnumerator InitDiscovery()
    {
        // Broadcast addresses must be collected before the first search, because DiscoverCompanion
        // broadcasts only when ips has entries.
        yield return InitBroadcastListener();
        yield return new WaitForSeconds(0);
        DiscoverCompanion();
    }

    IEnumerator InitBroadcastListener()
    {
        Log("Getting IPs for broadcast.");
        client = new UdpClient();
        // Binding to port 0 lets the system pick a local port, and companion replies come back to
        // that socket.
        client.Client.Bind(new IPEndPoint(IPAddress.Any, 0));
        var from = new IPEndPoint(0, 0);

        ips = new List<string>();
        // The limited broadcast address is always tried first, followed by each subnet's broadcast
        // address, with no duplicates.
        ips.Add("255.255.255.255");

        var interfaces = NetworkInterface.GetAllNetworkInterfaces();
        foreach (var item in interfaces)
        {
            if (item.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            {
                foreach (var ip in item.GetIPProperties().UnicastAddresses)
                {
                    string broadcastAddress = GetBroadcastAddress(ip.Address, ip.IPv4Mask);
                    if (!ips.Contains(broadcastAddress))
                    {
                        ips.Add(broadcastAddress);
                    }
                }
                // Yields after each interface so the scan is spread over frames.
                yield return new WaitForSeconds(0);
            }
        }

        Task.Run(() =>
        {
            // Keeps listening after a companion is found, for the replies when it is searched for again.
            while (true)
            {
                Log("Waiting for broadcast.");
                // Receive blocks this task until a datagram arrives; the ip field of the reply
                // JSON becomes the media server URL.
                byte[] receivedBytes = client.Receive(ref from);
                try
                {
                    dynamic data = JsonConvert.DeserializeObject(Encoding.UTF8.GetString(receivedBytes));
                    mediaServerUrl = data.ip;
                    state.DebugLog("Companion app found: " + mediaServerUrl);
                }
                catch
                {
                    state.DebugLog("Error receiving message from desktop app.");
                    // A reply that cannot be read ends the loop, and later replies are no longer
                    // received.
                    break;
                }
            }
        });
    }

    IEnumerator SyncMedia()
    {
        Log("Requesting data from companion.");
        var url = '/' + string.Format("?v={0}", requestIndex++);
        using (UnityWebRequest req = UnityWebRequest.Get(mediaServerUrl + url))
        {
            req.useHttpContinue = false;
            req.method = "GET";
            var handler = new DownloadHandlerBuffer();
            req.downloadHandler = handler;
            // A two-second timeout makes an unreachable companion fail fast and send control back
            // to discovery.
            req.timeout = 2;
            yield return req.SendWebRequest();
            Log(req.responseCode.ToString());

            if (req.isNetworkError || req.isHttpError)
            {
                Log(string.Format("Error requesting data from companion {0}.", req.responseCode));
                mediaServerUrl = null;
                // A companion found again is synced again; the devices found before are searched for anew.
                synced = false;
                ssdpDevices = null;
                state.MediaServerDisconnect();
                DiscoverCompanion();
                yield break;
            }

            // The response must include books and comics, because both counts are logged.
            MediaServerResponse response = JsonConvert.DeserializeObject<MediaServerResponse>(req.downloadHandler.text);
            state.MediaServerSync(response);
            Log(string.Format("{0} books received from desktop app.", response.books.Count));
            Log(string.Format("{0} comics received from desktop app.", response.comics.Count));
        }
    }

    async void DiscoverCompanion()
    {
        // Returns at once when the state already has a server URL; the same check is repeated
        // after broadcasting and after the SSDP search.
        if (!string.IsNullOrEmpty(state.mediaServerUrl)) { return; }
        Log("Searching for companion app...");

        // The wired check runs alongside broadcasting and SSDP, not before them.
        StartCoroutine(CheckWiredSync());

        // Broadcast.
        if (ips != null && ips.Count > 0)
        {
            // Every address gets the same fixed greeting on SERVER_PORT; replies arrive at the
            // background listener, not here.
            byte[] helloBytes = Encoding.UTF8.GetBytes("NORVINEX");
            for (int i = 0; i < ips.Count; ++i)
            {
                Log("Searching for desktop app by broadcasting: " + ips[i]);
                try
                {
                    client.Send(helloBytes, helloBytes.Length, ips[i], SERVER_PORT);
                }
                catch
                {
                    // Network is unreachable.
                }
            }
        }

        if (!string.IsNullOrEmpty(state.mediaServerUrl)) { return; }

        // SSDP.
        using (var deviceLocator = new SsdpDeviceLocator())
        {
            try
            {
                if (ssdpDevices == null)
                {
                    // Only the first search, or the first one after a failed sync, waits on the
                    // network; later calls reuse the stored list.
                    ssdpDevices = await deviceLocator.SearchAsync();
                    Log("SSDP devices found.");
                }
                if (!string.IsNullOrEmpty(state.mediaServerUrl)) { return; }
                // A completed SSDP search marks the app online, and a socket error marks it
                // offline.
                state.Offline(false);
                StartCoroutine(CheckSSDPDevices(ssdpDevices));
            }
            catch (SocketException)
            {
                state.Offline(true);
                return;
            }
        }
    }

    IEnumerator CheckWiredSync()
    {
        // Try to read a persistent file with proxied media server URL (created by ADB reverse port forwarding).
        string filePath = Application.persistentDataPath + "/companion.json";
        if (!File.Exists(filePath)) { yield break; }
        // The companion file reuses the MediaServerResponse shape but only its mediaServerUrl is
        // read, and that URL is used only if a request to it succeeds.
        MediaServerResponse res = JsonConvert.DeserializeObject<MediaServerResponse>(File.ReadAllText(filePath));
        using UnityWebRequest req = UnityWebRequest.Get(res.mediaServerUrl);
        yield return req.SendWebRequest();
        if (req.isNetworkError || req.isHttpError) { yield break; }
        // A URL that another path has already found is not replaced.
        if (string.IsNullOrEmpty(mediaServerUrl))
        {
            Debug.Log("OK");
            mediaServerUrl = res.mediaServerUrl;
        }
    }

    IEnumerator CheckSSDPDevices(IEnumerable<DiscoveredSsdpDevice> devices)
    {
        Log(string.Format("Discovered SSDP devices: {0}", devices.Count()));

        foreach (var foundDevice in devices)
        {
            yield return new WaitForSeconds(0);
            Debug.Log(foundDevice.Usn);
            // Stops once any path has set a URL; otherwise the first device whose USN contains the
            // expected name is used, with any trailing slash removed so sync paths such as /?v=0
            // join without a double slash.
            if (!string.IsNullOrEmpty(mediaServerUrl)) { break; }
            if (foundDevice.Usn.Contains("Norvinex"))
            {
                mediaServerUrl = foundDevice.DescriptionLocation.AbsoluteUri.TrimEnd(new char[] { '/' });
                Log("Found media server through SSDP: " + mediaServerUrl);
                break;
            }
        }
    }

    string GetBroadcastAddress(IPAddress address, IPAddress mask)
    {
        uint ipAddress = BitConverter.ToUInt32(address.GetAddressBytes(), 0);
        uint ipMaskV4 = BitConverter.ToUInt32(mask.GetAddressBytes(), 0);
        uint broadCastIpAddress = ipAddress | ~ipMaskV4;
        return new IPAddress(BitConverter.GetBytes(broadCastIpAddress)).ToString();
    }

    /// <summary>
    /// Loads the public comic list and then the featured ids. If either request fails, the app is
    /// marked offline and nothing is loaded; the state receives both together only when both
    /// succeed.
    /// </summary>
    IEnumerator GetFeaturedComics()
    {
        UnityWebRequest req = UnityWebRequest.Get(string.Join("/", state.serverUrl, "comics/v3"));
        req.timeout = 3;
        yield return req.SendWebRequest();
        if (req.isNetworkError || req.isHttpError)
        {
            state.Offline(true);
            Log(req.error);
            req.Dispose();
            yield break;
        }
        Dictionary<string, ComicSeries> publicComics = JsonConvert.DeserializeObject<Dictionary<string, ComicSeries>>(req.downloadHandler.text);
        req.Dispose();

        req = UnityWebRequest.Get(string.Join("/", state.serverUrl, "featured/v2"));
        req.timeout = 3;
        yield return req.SendWebRequest();
        if (req.isNetworkError || req.isHttpError)
        {
            state.Offline(true);
            Log(req.error);
            req.Dispose();
            yield break;
        }
        string[] featuredComics = JsonConvert.DeserializeObject<string[]>(req.downloadHandler.text);
        req.Dispose();

        state.ComicLibraryPublicLoad(publicComics, featuredComics);
        state.Offline(false);
    }
}

/// <summary>
/// Reply from the companion, also read from the wired-connection file, where only mediaServerUrl is
/// used.
/// </summary>
public class MediaServerResponse
{
    public Folder bookFolders;
    public Folder comicFolders;
    public Dictionary<string, Book> books;
    public Dictionary<string, Comic> comics;
    public double timestamp;

    public string mediaServerUrl;
}

/// <summary>
/// Node of a folder tree, with subfolders keyed by name in folders; the file and path arrays
/// default to empty.
/// </summary>
[Serializable]
public class Folder
{
    public int count;
    public Dictionary<string, Folder> folders = new Dictionary<string, Folder>();
    public string[] files = new string[] { };
    public int level;
    public string name;
    public string[] path = new string[] { };
}
