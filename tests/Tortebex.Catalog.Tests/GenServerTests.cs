/*
 * End-to-end tests that start the real GenServer in-process on a free loopback port and drive it
 * over HTTP. They use the sample series and masters, a stub CAD program and a throwaway config
 * folder. One server is shared by every test: a job is submitted, its result is polled until
 * ready, the zip is downloaded, and the key, batch and token checks are probed.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Tortebex.Catalog.GenServer;
using Xunit;

public class GenServerTests {
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    /// <summary>
    /// The static initializer starts the server once, and every test shares it.
    /// </summary>
    static readonly int Port = Start();

    static int Start() {
        var root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
        var sample = Path.Combine(root, "src/Tortebex.Catalog.GenServer/sample");
        // Binding port 0 lets the OS pick a free port, which is then released and handed to the
        // server.
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
        var port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        // A unique temp folder per run; the relative out, jobs and work folders resolve beside
        // this config file.
        var cfg = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "genserver.json");
        Directory.CreateDirectory(Path.GetDirectoryName(cfg));
        File.WriteAllText(cfg, Json.Serialize(new GenServerConfig { port = port, apiKey = "k", dataDir = sample + "/series",
            mastersJson = sample + "/masters.json", mastersDir = sample + "/masters", outputDir = "out", jobsDir = "jobs", workDir = "work",
            batchLimit = 5, cadExe = Path.Combine(root, "stubs/cad.py") }));
        // Main never returns, so it runs on a background thread that dies with the test process.
        new Thread(() => Program.Main(new[] { cfg })) { IsBackground = true }.Start();
        // Waits up to about 10 seconds (100 × 100 ms) for the listener to accept connections.
        for (var i = 0; i < 100; i++) { try { new TcpClient("127.0.0.1", port).Close(); break; } catch (SocketException) { Thread.Sleep(100); } }
        return port;
    }

    static int Call(string path, out byte[] body, string post = null, string key = "k") {
        var r = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Port + path);
        if (key != null) r.Headers["X-Api-Key"] = key;
        if (post != null) { r.Method = "POST"; var b = Encoding.UTF8.GetBytes(post); using (var s = r.GetRequestStream()) s.Write(b, 0, b.Length); }
        HttpWebResponse res;
        // Non-2xx statuses surface as WebException, whose Response still carries the status and
        // body.
        try { res = (HttpWebResponse)r.GetResponse(); } catch (WebException e) { res = (HttpWebResponse)e.Response; }
        using (res) using (var m = new MemoryStream()) { res.GetResponseStream().CopyTo(m); body = m.ToArray(); return (int)res.StatusCode; }
    }

    static string Item(string code, int l, string p, string c) {
        // Builds relaxed JSON, with unquoted keys and single quotes, which JavaScriptSerializer
        // accepts.
        return "{series:'SFU1204',code:'" + code + "',params:{L_mm:" + l + ",preload:'" + p + "',class:'" + c + "'}}";
    }

    [Fact]
    public void JobGeneratesFilesAndZip() {
        byte[] b;
        Assert.Equal(200, Call("/jobs", out b, "{items:[" + Item("SFU1204-0300-P-C5", 300, "P", "C5") + "," + Item("SFU1204-0500-N-C5", 500, "N", "C5") + ","
            + Item("SFU1204-0350-N-C7", 350, "N", "C7") + "," + Item("SFU1204-0200-N-C7", 300, "N", "C7") + ",null]}"));
        var job = Json.Deserialize<Job>(Encoding.UTF8.GetString(b));
        var q = "/jobs/" + job.id + "?token=" + job.token;
        int code;
        // Polls while the server answers 202, giving the worker about 10 seconds.
        for (var i = 0; (code = Call(q, out b)) == 202 && i < 100; i++) Thread.Sleep(100);
        Assert.Equal(200, code);
        var res = Json.Deserialize<JobResult>(Encoding.UTF8.GetString(b));
        Assert.False(res.ok);
        // Expected results: item 1 succeeds, 500 with N-C5 breaks the rule, 350 is off the grid,
        // and the code 0200 does not match L=300; the null fifth item also fails.
        Assert.Equal(new[] { null, "rule", "grid", "code" }, res.items.Take(4).Select(i => i.error));
        Assert.NotNull(res.items[4].error);
        var files = new[] { "SFU1204/SFU1204-0300-P-C5/SFU1204-0300-P-C5.stp", "SFU1204/SFU1204-0300-P-C5/SFU1204-0300-P-C5.pdf" };
        Assert.Equal(files, res.items[0].files);
        Assert.Equal(200, Call("/jobs/" + job.id + "/zip?token=" + job.token, out b));
        var zip = new ZipArchive(new MemoryStream(b));
        Assert.Equal(files.OrderBy(f => f), zip.Entries.Select(e => e.FullName).OrderBy(f => f));
        var step = new StreamReader(zip.GetEntry(files[0]).Open()).ReadToEnd();
        // The content checks confirm that the submitted length and preload reached the CAD output
        // through the expressions.
        Assert.Contains("length=300", step);
        Assert.Contains("preload_on=1", step);
    }

    [Fact]
    public void RefusesMissingKeyBigBatchAndWrongToken() {
        byte[] b;
        // With no key the request is refused before the batch is parsed; six items exceed the
        // configured batchLimit of 5.
        Assert.Equal(401, Call("/jobs", out b, "{items:[" + Item("x", 300, "N", "C7") + "]}", null));
        Assert.Equal(400, Call("/jobs", out b, "{items:[" + string.Join(",", Enumerable.Repeat(Item("x", 300, "N", "C7"), 6)) + "]}"));
        Assert.Equal(200, Call("/jobs", out b, "{items:[" + Item("x", 300, "N", "C7") + "]}"));
        Assert.Equal(404, Call("/jobs/" + Json.Deserialize<Job>(Encoding.UTF8.GetString(b)).id + "?token=bad", out b));
    }
}
