/*
 * Validates parameter selections for a series against domains and rules, renders model codes from
 * the series template, and decides whether a code is a standard variant. Generate is the main
 * path: it checks the parameter count, then ValidateCombo, then RenderCode, then looks for a
 * matching valid variant. Failures come back as short codes: param, domain, rule or template.
 * NearestStandard ranks valid variants by parameter distance for hinting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Tortebex.Catalog.Core {
/// <summary>
/// 参数化导出引擎：按模板渲染型号编码、校验域/约束、判定是否命中标准型。
/// </summary>
public class ParamResult {
    public string ModelCode;
    public Dictionary<string, object> Params;
    public bool IsStandard;
    public Variant Variant;     // 命中的标准型变体
    /// <summary>
    /// Error codes are param, domain, rule and template.
    /// </summary>
    public string Error;        // null=成功
}

public static class ParametricEngine {
    public static bool IsParametric(Series s) { return s != null && s.mode == "parametric"; }

    static string S(object o) { return o == null ? "" : Convert.ToString(o, CultureInfo.InvariantCulture); }
    static bool Eq(object a, object b) { return string.Equals(S(a), S(b), StringComparison.OrdinalIgnoreCase); }
    static double D(object o) { return Convert.ToDouble(o, CultureInfo.InvariantCulture); }

    /// <summary>模板渲染，例 "SFU1204-{L_mm}-{preload}-{class}-{DirCode}"，支持 {p} / {p:padN}。失败返回 null。</summary>
    public static string RenderCode(string template, Dictionary<string, object> p) {
        // For example, "A-{L:pad4}" with L=12 gives "A-0012", and "{L:4}" works too because the
        // pad prefix is optional. Padding never truncates a longer value. An unclosed brace, a
        // missing key, or a width below 1 or unparsable returns null.
        if (string.IsNullOrEmpty(template)) return null;
        var sb = new StringBuilder();
        for (int i = 0; i < template.Length; i++) {
            char ch = template[i];
            if (ch == '{') {
                int j = template.IndexOf('}', i + 1);
                if (j < 0) return null;
                var spec = template.Substring(i + 1, j - i - 1).Split(':');
                string key = spec[0].Trim();
                object val;
                if (!p.TryGetValue(key, out val)) return null;
                string s = S(val);
                if (spec.Length > 1) {
                    int w;
                    var f = spec[1].Trim(); if (f.StartsWith("pad", StringComparison.OrdinalIgnoreCase)) f = f.Substring(3);
                    if (!int.TryParse(f, out w) || w < 1) return null;
                    s = s.PadLeft(w, '0');
                }
                sb.Append(s); i = j;
            } else sb.Append(ch);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Range values must parse as invariant floats, fall within min..max, and lie on the step grid
    /// from min within 1e-6. With min 10 and step 5, 25 passes; 27 gives 17/5=3.4, rounded to 3,
    /// leaving a remainder of 2, so it fails.
    /// </summary>
    public static bool DomainValid(ParameterDef p, object v) {
        if (v == null) return false;
        if (p.type == "range") {
            double x;
            if (!double.TryParse(S(v), NumberStyles.Float, CultureInfo.InvariantCulture, out x)) return false;
            if (p.min.HasValue && x < p.min.Value) return false;
            if (p.max.HasValue && x > p.max.Value) return false;
            double step = p.step ?? 1.0, org = p.min ?? 0;
            if (step > 0 && Math.Abs((x - org) - Math.Round((x - org) / step) * step) > 1e-6) return false;
            return true;
        }
        return (p.values ?? new List<object>()).Any(y => Eq(y, v));
    }

    /// <summary>
    /// Every parameter must be present and in domain. Extra keys are not domain-checked but are
    /// visible to rules. The selection is wrapped in a throwaway Variant so RuleViolated can be
    /// reused.
    /// </summary>
    public static string ValidateCombo(Series s, Dictionary<string, object> sel) {
        foreach (var p in (s.parameters ?? new List<ParameterDef>())) {
            object v;
            if (!sel.TryGetValue(p.code, out v)) return "param";
            if (!DomainValid(p, v)) return "domain";
        }
        var cfg = new Configurator(s);
        var fake = new Variant { modelCode = "", @params = sel };
        if (cfg.RuleViolated(fake)) return "rule";
        return null;
    }

    // 部分选择是否已明显违规（域越界或规则已可判定违反）→ 提示
    public static string ValidatePartial(Series s, Dictionary<string, object> sel) {
        // Only parameters already chosen are domain-checked, so an empty selection passes unless a
        // rule fires on it.
        foreach (var p in (s.parameters ?? new List<ParameterDef>())) {
            object v;
            if (sel.TryGetValue(p.code, out v) && !DomainValid(p, v)) return "domain";
        }
        var cfg = new Configurator(s);
        if (cfg.RuleViolatedPartial(sel)) return "rule";
        return null;
    }

    /// <summary>
    /// Params holds the caller's dictionary itself. A standard hit requires a rule-valid variant
    /// whose modelCode equals the rendered code, ignoring case.
    /// </summary>
    public static ParamResult Generate(Series s, Configurator cfg, Dictionary<string, object> sel) {
        var r = new ParamResult { Params = sel };
        if (sel.Count < (s.parameters ?? new List<ParameterDef>()).Count) { r.Error = "param"; return r; }
        r.Error = ValidateCombo(s, sel);
        if (r.Error != null) return r;
        r.ModelCode = RenderCode(s.modelCodeTemplate, sel);
        if (r.ModelCode == null) { r.Error = "template"; return r; }
        var v = cfg.ValidVariants().FirstOrDefault(x => string.Equals(x.modelCode, r.ModelCode, StringComparison.OrdinalIgnoreCase));
        if (v != null) { r.IsStandard = true; r.Variant = v; }
        return r;
    }

    /// <summary>最近邻标准型（非标时提示用）：按参数距离取最近的有效变体。</summary>
    public static Variant NearestStandard(Series s, Configurator cfg, Dictionary<string, object> sel) {
        // Range parameters add their absolute difference, and a switch mismatch adds 1e6, so a
        // discrete mismatch usually outweighs range gaps. Parameters missing on either side add 0.
        // Returns null when there are no valid variants.
        Variant best = null; double bestD = double.MaxValue;
        foreach (var v in cfg.ValidVariants()) {
            double d = 0;
            foreach (var p in (s.parameters ?? new List<ParameterDef>())) {
                object a, b;
                if (!sel.TryGetValue(p.code, out a) || !v.@params.TryGetValue(p.code, out b)) continue;
                if (p.type == "range") d += Math.Abs(D(a) - D(b));
                else { if (!Eq(a, b)) d += 1e6; }   // 离散不等直接远离
            }
            // Near-equal distances fall back to the ordinally smaller modelCode. For example,
            // L=300 against variants at 250 and 350 gives a tie at 50, so the lower code wins.
            if (best == null || d < bestD - 1e-9 || (Math.Abs(d - bestD) < 1e-9 && string.CompareOrdinal(v.modelCode, best.modelCode) < 0)) { best = v; bestD = d; }
        }
        return best;
    }
}
}
