/*
 * Configuration and data-transfer types for the generation server. GenServerConfig carries
 * defaults for the port, directories and limits. ServerData groups series, grid codes and master
 * specs in dictionaries. Job, JobItem and the result types describe batches of
 * series/code/parameter items and their per-item outcomes with produced file lists. These types
 * declare fields only.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Web.Script.Serialization;

namespace Tortebex.Catalog.GenServer {
    public class GenServerConfig {
        /// <summary>
        /// Each field holds a default that applies when nothing overrides it.
        /// </summary>
        public int port = 8899;
        public string apiKey = "";
        public string dataDir = "";
        public string mastersJson = "";
        public string mastersDir = "";
        public string outputDir = "";
        public string jobsDir = "";
        public string workDir = "";
        public string cadExe = "";
        public int queueLimit = 200;
        public int batchLimit = 50;
        public int ratePerMin = 10;
        public int workTtlHours = 2;
        public int jobArchiveHours = 24;
    }

    public class SeriesMeta { public Tortebex.Catalog.Core.Series series; }

    public class ServerData {
        public Dictionary<string, Tortebex.Catalog.Core.Series> Series;
        public Dictionary<string, HashSet<string>> GridCodes;
        public Dictionary<string, MasterSpec> Masters;
    }

    public class MasterSpec {
        public string masterPart;
        public Dictionary<string, string> expressionMap;
        public List<List<string>> switchRules;
        public Dictionary<string, object> exports;
        /// <summary>
        /// Defaults to 300, in seconds going by the name.
        /// </summary>
        public int timeoutSec = 300;
    }

    public class JobItem { public string series; public string code; public Dictionary<string, object> @params; }
    public class Job { public string id; public string token; public List<JobItem> items; public long created; }
    /// <summary>
    /// Overall ok and error sit alongside the per-item results, each of which carries its own ok,
    /// error and files.
    /// </summary>
    public class JobResult { public bool ok; public string error; public List<JobItemResult> items; }
    public class JobItemResult { public string series; public string code; public bool ok; public string error; public List<string> files; }
}
