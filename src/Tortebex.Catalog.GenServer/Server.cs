/*
 * Runs an HTTP job server that turns batches of parametric model requests into CAD output files.
 * Main loads the config and the series and master data, starts one background worker, then serves
 * requests one at a time on its own thread. POST /jobs checks and queues a job. GET
 * /jobs/{id}?token= returns the result, and /zip bundles its files. The two threads share the
 * in-memory queue and the jobsDir folder: the job file is written before the job is queued, and
 * the worker writes {id}.result.json when the job is done. Housekeep ages out old work folders and
 * job files.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Tortebex.Catalog.Core;

namespace Tortebex.Catalog.GenServer {
    public static class Program {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// Hands jobs from the listener thread to the single worker thread, and its Count is what
        /// the queueLimit check sees.
        /// </summary>
        static readonly BlockingCollection<Job> Queue = new BlockingCollection<Job>();
        /// <summary>
        /// Holds submission times per client IP for a sliding one-minute window, and only Submit on
        /// the listener thread touches it.
        /// </summary>
        static readonly Dictionary<string, List<DateTime>> Hits = new Dictionary<string, List<DateTime>>();
        static GenServerConfig Cfg;
        static ServerData Data;

        public static void Main(string[] args) {
            // Relative paths in the config are taken as relative to the folder that holds the
            // config file, not the process working directory.
            var dir = Path.GetDirectoryName(Path.GetFullPath(args[0]));
            Cfg = Json.Deserialize<GenServerConfig>(File.ReadAllText(args[0]));
            // Every public string field except apiKey is made absolute, cadExe included;
            // Path.Combine returns the second argument unchanged when it is already rooted, so
            // absolute entries stay as given.
            foreach (var f in typeof(GenServerConfig).GetFields().Where(f => f.FieldType == typeof(string) && f.Name != "apiKey"))
                f.SetValue(Cfg, Path.Combine(dir, (string)f.GetValue(Cfg)));
            // All three writable folders must exist before Save, Generate or Housekeep use them.
            foreach (var d in new[] { Cfg.outputDir, Cfg.jobsDir, Cfg.workDir }) Directory.CreateDirectory(d);
            Data = Load();
            // The worker is a background thread, so it does not keep the process alive, and it
            // starts before the listener so queued jobs are picked up at once.
            new Thread(Work) { IsBackground = true }.Start();
            var l = new HttpListener();
            l.Prefixes.Add("http://+:" + Cfg.port + "/");
            l.Start();
            Console.WriteLine("GenServer listening on http://+:" + Cfg.port + "/");
            while (true) {
                var c = l.GetContext();
                // A failing request gets a 500 with the exception message; the inner catch covers
                // a response that is already closed or broken, so one request can never stop the
                // loop.
                try { Handle(c); } catch (Exception e) { try { Send(c, 500, new { error = e.Message }); } catch { } }
            }
        }

        /// <summary>
        /// Builds the in-memory catalog: every parametric series from dataDir with its set of
        /// allowed grid model codes, plus the master specs keyed by series code.
        /// </summary>
        static ServerData Load() {
            var d = new ServerData { Series = new Dictionary<string, Series>(), GridCodes = new Dictionary<string, HashSet<string>>(),
                Masters = Json.Deserialize<Dictionary<string, MasterSpec>>(File.ReadAllText(Cfg.mastersJson)) };
            foreach (var f in Directory.GetFiles(Cfg.dataDir, "*.json", SearchOption.AllDirectories)) {
                var s = Json.Deserialize<SeriesMeta>(File.ReadAllText(f)).series;
                // Files whose series is not parametric are skipped entirely, so Generate later
                // answers "series" for them.
                if (!ParametricEngine.IsParametric(s)) continue;
                // Builds the cartesian product one parameter at a time, starting from a single
                // empty selection; a parameter with no candidates empties the product, and that
                // series gets no grid codes.
                var combos = new List<Dictionary<string, object>> { new Dictionary<string, object>() };
                foreach (var p in s.parameters ?? new List<ParameterDef>()) {
                    // Range parameters use gridValues when present, else values. With the test
                    // series, L [100,300,500] × C [C5,C7] gives 6 combos before validation.
                    var cand = (p.type == "range" ? p.gridValues ?? p.values : p.values) ?? new List<object>();
                    combos = combos.SelectMany(c => cand.Select(v => new Dictionary<string, object>(c) { [p.code] = v })).ToList();
                }
                d.Series[s.code] = s;
                // Keeps only combos that ValidateCombo accepts (returns null for) and stores their
                // rendered codes case-insensitively, so Generate's "grid" check ignores letter
                // case.
                d.GridCodes[s.code] = new HashSet<string>(combos.Where(c => ParametricEngine.ValidateCombo(s, c) == null)
                    .Select(c => ParametricEngine.RenderCode(s.modelCodeTemplate, c)), StringComparer.OrdinalIgnoreCase);
            }
            return d;
        }

        static void Handle(HttpListenerContext c) {
            var q = c.Request;
            var parts = q.Url.AbsolutePath.Trim('/').Split('/');
            // An empty apiKey turns the check off. Otherwise every route, POST included, needs an
            // exact X-Api-Key match.
            if (Cfg.apiKey != "" && q.Headers["X-Api-Key"] != Cfg.apiKey) { Send(c, 401, new { error = "key" }); return; }
            if (q.HttpMethod == "POST" && q.Url.AbsolutePath == "/jobs") { Submit(c); return; }
            // Any path not under /jobs/{id} leaves job null and falls through to the 404 below,
            // and so does an id with no saved job file.
            var job = parts[0] == "jobs" && parts.Length > 1 ? Read<Job>(parts[1] + ".json") : null;
            // Both a wrong token and an unknown id answer 404, so a caller cannot tell them apart;
            // only /jobs/{id} and /jobs/{id}/zip are accepted.
            if (job == null || job.token != q.QueryString["token"] || parts.Length > 3 || parts.Length == 3 && parts[2] != "zip") {
                Send(c, 404, new { error = "job" }); return;
            }
            var res = Read<JobResult>(job.id + ".result.json");
            // The result file appears only when the worker has finished the whole job, so 202
            // means queued or running.
            if (res == null) Send(c, 202, new JobResult { error = "pending" });
            else if (parts.Length == 2) Send(c, 200, res);
            else {
                var m = new MemoryStream();
                // The archive must be disposed before ToArray, because ZipArchive writes its
                // central directory on dispose; without it the bytes are not a readable zip.
                using (var z = new ZipArchive(m, ZipArchiveMode.Create))
                    foreach (var f in res.items.Where(i => i.ok).SelectMany(i => i.files))
                        using (var e = z.CreateEntry(f).Open()) { var b = File.ReadAllBytes(Path.Combine(Cfg.outputDir, f)); e.Write(b, 0, b.Length); }
                Send(c, 200, m.ToArray(), "application/zip");
            }
        }

        static void Submit(HttpListenerContext c) {
            var ip = c.Request.RemoteEndPoint.Address.ToString();
            List<DateTime> h;
            if (!Hits.TryGetValue(ip, out h)) Hits[ip] = h = new List<DateTime>();
            // Drops times older than a minute, then records this attempt before testing the limit,
            // so rejected attempts also count toward the window.
            h.RemoveAll(t => t < DateTime.UtcNow.AddMinutes(-1));
            h.Add(DateTime.UtcNow);
            if (h.Count > Cfg.ratePerMin) { Send(c, 429, new { error = "rate" }); return; }
            var job = Json.Deserialize<Job>(new StreamReader(c.Request.InputStream).ReadToEnd());
            // A body that parses to null or has no items yields 0 and is refused like an oversize
            // batch.
            var n = job?.items?.Count ?? 0;
            if (n == 0 || n > Cfg.batchLimit) { Send(c, 400, new { error = "batch" }); return; }
            if (Queue.Count >= Cfg.queueLimit) { Send(c, 503, new { error = "queue" }); return; }
            // The server always assigns id and token, replacing anything the client sent; each is
            // a 32-hex-digit GUID.
            job.id = Guid.NewGuid().ToString("N");
            job.token = Guid.NewGuid().ToString("N");
            job.created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The job file is saved before queueing so a poll that arrives right away finds the
            // job and gets 202 rather than 404.
            Save(job.id + ".json", job);
            Queue.Add(job);
            Send(c, 200, new { id = job.id, token = job.token });
        }

        static void Send(HttpListenerContext c, int code, object o, string type = "application/json") {
            // Byte arrays are sent as they are (the zip path), and anything else is serialized to
            // UTF-8 JSON.
            var b = o as byte[] ?? Encoding.UTF8.GetBytes(Json.Serialize(o));
            c.Response.StatusCode = code;
            c.Response.ContentType = type;
            c.Response.OutputStream.Write(b, 0, b.Length);
            c.Response.Close();
        }

        static T Read<T>(string name) where T : class {
            var p = Path.Combine(Cfg.jobsDir, name);
            // A missing file gives null, which Handle treats as "no such job" or "not finished".
            return File.Exists(p) ? Json.Deserialize<T>(File.ReadAllText(p)) : null;
        }

        static void Save(string name, object o) {
            var p = Path.Combine(Cfg.jobsDir, name);
            // Writing to .tmp and then renaming means a reader never sees a half-written JSON
            // file.
            File.WriteAllText(p + ".tmp", Json.Serialize(o));
            File.Move(p + ".tmp", p);
        }

        static void Work() {
            while (true) {
                try {
                    Job j;
                    // The 60-second timeout lets Housekeep run at least once a minute even when no
                    // jobs arrive.
                    if (Queue.TryTake(out j, 60000)) {
                        int n = 0;
                        // ToList runs the items in order, so the captured counter gives work
                        // folders id-0, id-1 and so on; a null item gives a NullReferenceException
                        // inside Generate, which becomes that item's error.
                        var items = j.items.Select(i => { var r = new JobItemResult { series = i?.series, code = i?.code, files = new List<string>() };
                            try { r.error = Generate(j.id + "-" + n++, i, r.files); } catch (Exception e) { r.error = e.Message; } r.ok = r.error == null; return r; }).ToList();
                        // One failed item makes the job's ok false, but the other items keep their
                        // own results and files.
                        Save(j.id + ".result.json", new JobResult { ok = items.All(i => i.ok), items = items });
                    }
                    Housekeep();
                } catch (Exception e) { Console.Error.WriteLine(e); }
            }
        }

        /// <summary>
        /// Returns null on success or a short error code; checks run in order series, master,
        /// engine error, "code", "grid", then the CAD run, so the first failure decides the code.
        /// </summary>
        static string Generate(string task, JobItem it, List<string> files) {
            Series s; MasterSpec m;
            if (it.series == null || !Data.Series.TryGetValue(it.series, out s)) return "series";
            if (!Data.Masters.TryGetValue(it.series, out m)) return "master";
            var p = it.@params ?? new Dictionary<string, object>();
            var cfg = new Configurator(s);
            var g = ParametricEngine.Generate(s, cfg, p);
            if (g.Error != null) return g.Error;
            // The client must name the code its parameters render to. For example, params L 300
            // with code SFU1204-0200-N-C7 render a different code and give "code".
            if (!string.Equals(g.ModelCode, it.code, StringComparison.OrdinalIgnoreCase)) return "code";
            // Even a rule-valid selection is refused unless its code is in the grid set built by
            // Load; for example, an off-grid length such as 350 gives "grid".
            if (!Data.GridCodes[s.code].Contains(g.ModelCode)) return "grid";
            // Templates in the master spec can use the selected parameters plus XH, the generated
            // model code.
            var x = new Dictionary<string, object>(p) { ["XH"] = g.ModelCode };
            var exprs = (m.expressionMap ?? new Dictionary<string, string>()).ToDictionary(e => e.Key, e => ParametricEngine.RenderCode(e.Value, x));
            // Each rule is [param, value, expression name, expression value]; when the selection
            // equals the value, it sets or replaces that expression after the map is rendered.
            foreach (var r in m.switchRules ?? new List<List<string>>())
                if (cfg.CondMatches(new RuleCond { Param = r[0], Op = "eq", Value = r[1] }, p)) exprs[r[2]] = r[3];
            var exports = (m.exports ?? new Dictionary<string, object>()).ToDictionary(e => e.Key, e => ParametricEngine.RenderCode(Convert.ToString(e.Value), x));
            var work = Directory.CreateDirectory(Path.Combine(Cfg.workDir, task)).FullName;
            var file = Path.Combine(work, "task.json");
            // The CAD program gets everything in one JSON file: the master part path, the
            // expression values, the export file names and the folder to write into.
            File.WriteAllText(file, Json.Serialize(new { part = Path.Combine(Cfg.mastersDir, m.masterPart), expressions = exprs, exports, outDir = work }));
            using (var pr = Process.Start(new ProcessStartInfo(Cfg.cadExe, "\"" + file + "\"") { UseShellExecute = false })) {
                // timeoutSec is in seconds; an overrun kills the process and the item fails with
                // "timeout".
                if (!pr.WaitForExit(m.timeoutSec * 1000)) { pr.Kill(); return "timeout"; }
                if (pr.ExitCode != 0) return "cad";
            }
            // A zero exit code is not enough: every export named in the master must exist in the
            // work folder.
            if (exports.Values.Any(f => !File.Exists(Path.Combine(work, f)))) return "export";
            var rel = it.series + "/" + g.ModelCode;
            var dest = Directory.CreateDirectory(Path.Combine(Cfg.outputDir, rel)).FullName;
            // Outputs overwrite earlier files for the same model code, and the recorded paths use
            // '/' to match the zip entry names.
            foreach (var f in exports.Values) { File.Copy(Path.Combine(work, f), Path.Combine(dest, f), true); files.Add(rel + "/" + f); }
            return null;
        }

        static void Housekeep() {
            // Work folders past workTtlHours are deleted whole, whether their items succeeded or
            // not.
            foreach (var d in Directory.GetDirectories(Cfg.workDir))
                if (Directory.GetLastWriteTimeUtc(d) < DateTime.UtcNow.AddHours(-Cfg.workTtlHours)) Directory.Delete(d, true);
            var archive = Directory.CreateDirectory(Path.Combine(Cfg.jobsDir, "archive")).FullName;
            // Only top-level job files are checked, so files already in archive are not moved
            // again; an archived job then answers 404.
            foreach (var f in Directory.GetFiles(Cfg.jobsDir))
                if (File.GetLastWriteTimeUtc(f) < DateTime.UtcNow.AddHours(-Cfg.jobArchiveHours)) File.Move(f, Path.Combine(archive, Path.GetFileName(f)));
        }
    }
}
