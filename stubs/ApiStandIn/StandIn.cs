// A stand-in for the game's public web API and its icon CDN, so that ArkCommunicator can run and be
// tested on this machine. It is not the real service: it serves the files of a data folder on
// 127.0.0.1 and filters the auctions/items file for a search.
// Start: dotnet run --project stubs/ApiStandIn -- PORT DATA-FOLDER
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace ApiStandIn;

public sealed class StandIn : IDisposable
{
    readonly HttpListener listener = new();
    readonly string dataDir;

    /// <summary>The stand-in's own address, ending in '/': the library's Root and Cdn.</summary>
    public string Address { get; }

    public StandIn(int port, string dataDir)
    {
        this.dataDir = dataDir;
        Address = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(Address);
        listener.Start();
        _ = Task.Run(Serve);
    }

    public static void Main(string[] args)
    {
        using var standIn = new StandIn(int.Parse(args[0]), args[1]);
        Console.WriteLine($"Stand-in of the web API listening on {standIn.Address}, serving {Path.GetFullPath(args[1])}");
        Thread.Sleep(Timeout.Infinite);
    }

    async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (HttpListenerException) { return; }
            catch (ObjectDisposedException) { return; }
            using var response = context.Response;
            try { Answer(context.Request, response); }
            catch (Exception e) { Write(response, 500, e.Message); }
        }
    }

    void Answer(HttpListenerRequest request, HttpListenerResponse response)
    {
        string path = Uri.UnescapeDataString(request.Url!.AbsolutePath.TrimStart('/'));
        if (path.StartsWith("armories/") || path.StartsWith("auctions/"))
        {
            string? auth = request.Headers["authorization"];
            if (auth == null || !auth.StartsWith("bearer ", StringComparison.OrdinalIgnoreCase) || auth.Substring(7).Trim().Length == 0)
            {
                Write(response, 401, "no bearer token");
                return;
            }
        }

        string file = Path.Combine(dataDir, path);
        if (request.HttpMethod == "POST" && path == "auctions/items")
        {
            using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
            Write(response, 200, Search(JObject.Parse(reader.ReadToEnd()), JArray.Parse(File.ReadAllText(file))).ToString());
        }
        else if (request.HttpMethod == "GET" && File.Exists(file))
        {
            response.StatusCode = 200;
            response.OutputStream.Write(File.ReadAllBytes(file));
        }
        else Write(response, 404, "not found: " + path);
    }

    /// <summary>The listings that match each condition of the filter whose field is not null.</summary>
    JObject Search(JObject filter, JArray listings)
    {
        string? grade = (string?)filter["ItemGrade"], name = (string?)filter["ItemName"];
        int? quality = (int?)filter["ItemGradeQuality"];
        var items = new JArray();
        foreach (var item in listings.Values<JObject>())
        {
            if (grade != null && (string?)item!["Grade"] != grade) continue;
            if (quality != null && (int)item!["GradeQuality"]! < quality) continue;
            if (name != null && !((string?)item!["Name"] ?? "").Contains(name)) continue;
            var answer = (JObject)item!.DeepClone();
            answer["Icon"] = Address + (string?)item["Icon"];
            items.Add(answer);
        }
        return new JObject { ["Items"] = items };
    }

    static void Write(HttpListenerResponse response, int status, string text)
    {
        response.StatusCode = status;
        response.OutputStream.Write(Encoding.UTF8.GetBytes(text));
    }

    public void Dispose() => listener.Close();
}
