/*
 * Data classes that mirror the catalog JSON, with property names matching the JSON keys. A Series
 * is the unit the core code works on: its parameters define value domains, its rules constrain
 * combinations, and its variants list the standard models. Parametric series also render model
 * codes from a template.
 */
using System.Collections.Generic;

namespace Tortebex.Catalog.Core {
/// <summary>型号库 数据模型（与 catalog.json schema 对应）。</summary>
public class Catalog {
    public string schemaVersion { get; set; }
    public string catalogName { get; set; }
    public string catalogNameEn { get; set; }
    public string catalogVersion { get; set; }
    public string defaultLang { get; set; }
    public string genApi { get; set; }
    public List<string> langs { get; set; }
    public List<Category> categories { get; set; }
    public List<Series> series { get; set; }
    public List<CrossRefRow> crossRefs { get; set; }
}

public class Category {
    public string code { get; set; }
    public string nameZh { get; set; }
    public string nameEn { get; set; }
    public string keywords { get; set; }
    public List<string> series { get; set; }
}

public class Series {
    public string code { get; set; }
    public string nameZh { get; set; }
    public string nameEn { get; set; }
    public string keywords { get; set; }
    /// <summary>
    /// IsParametric matches this exact lowercase string only.
    /// </summary>
    public string mode { get; set; }              // "parametric"
    /// <summary>
    /// Rendered by RenderCode, with {p} and {p:padN} placeholders keyed by parameter code.
    /// </summary>
    public string modelCodeTemplate { get; set; } // 参数化型号编码模板
    public List<ParameterDef> parameters { get; set; }
    public List<Rule> rules { get; set; }
    public Naming naming { get; set; }
    public List<Attachment> attachments { get; set; }
    public List<Variant> variants { get; set; }
}

public class ParameterDef {
    public string code { get; set; }
    public string nameZh { get; set; }
    public string nameEn { get; set; }
    public string keywords { get; set; }
    public string unit { get; set; }
    /// <summary>
    /// Any value other than "range" is validated against values, like a switch.
    /// </summary>
    public string type { get; set; }              // "switch" | "range"
    public List<object> values { get; set; }      // switch
    public Dictionary<string, string> display { get; set; } // switch 显示文本
    /// <summary>
    /// Also serves as the origin for step alignment in DomainValid; when absent, the origin is 0.
    /// </summary>
    public double? min { get; set; }              // range
    public double? max { get; set; }              // range
    /// <summary>
    /// Defaults to 1 when absent; a value of zero or less turns off alignment checks.
    /// </summary>
    public double? step { get; set; }             // range
    public List<object> gridValues { get; set; }  // range（数控网格）
}

/// <summary>
/// A null If makes the rule apply unconditionally, so Then must always hold.
/// </summary>
public class Rule { public RuleCond If { get; set; } public RuleCond Then { get; set; } }

public class RuleCond {
    public string Param { get; set; }
    /// <summary>
    /// One of eq, ne, in, gt, ge, lt, le or between; any other value never matches.
    /// </summary>
    public string Op { get; set; }
    /// <summary>
    /// Must be a list for in and between, and numeric-convertible for the ordering ops.
    /// </summary>
    public object Value { get; set; }
}

public class Naming {
    public string stepNameTemplate { get; set; }  // 如 "{XH}_TX0_40.stp"
}

public class Attachment {
    public string kind { get; set; }
    public string lang { get; set; }
    public string path { get; set; }
    public string model { get; set; }             // partial
}

public class Variant {
    public string modelCode { get; set; }
    /// <summary>
    /// Keyed by parameter code. Model code equality against rendered codes ignores case.
    /// </summary>
    public Dictionary<string, object> @params { get; set; }
    public string step { get; set; }              // 标准型步骤文件（按须知复制为带参数命名）
}

public class CrossRefRow {
    public string brand { get; set; }
    public string foreignModel { get; set; }
    public string ourModel { get; set; }
    public string note { get; set; }
}
}
