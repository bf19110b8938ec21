/*
 * Holds one series' variants and checks its if-then rules against parameter selections. It narrows
 * the values each parameter may still take given the other choices, and resolves a full selection
 * to a standard variant. All value comparisons go through invariant-culture strings, ignoring
 * case. AllowedOptions tests each candidate through ParametricEngine.ValidatePartial, which builds
 * its own Configurator for the same Series, so nothing is shared between calls except the Series
 * itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Tortebex.Catalog.Core {

public class Configurator {
    public Series Series { get; private set; }
    private readonly List<Variant> _all;

    /// <summary>
    /// A series with no variants list gets an empty list, so ValidVariants and Resolve then return
    /// nothing instead of throwing.
    /// </summary>
    public Configurator(Series s) { Series = s; _all = s.variants ?? new List<Variant>(); }

    public bool IsParametric { get { return ParametricEngine.IsParametric(Series); } }

    // ---- 取值/比较 ----
    static string S(object o) { return o == null ? "" : Convert.ToString(o, CultureInfo.InvariantCulture); }
    /// <summary>
    /// Comparing string forms makes the number 5 and the string "5" equal, and "ABC" equal to
    /// "abc".
    /// </summary>
    static bool Eq(object a, object b) { return string.Equals(S(a), S(b), StringComparison.OrdinalIgnoreCase); }
    static double D(object o) { return Convert.ToDouble(o, CultureInfo.InvariantCulture); }

    /// <summary>
    /// A null condition always holds. A parameter missing from the selection, or an unknown Op,
    /// fails the condition. "in" needs a list Value, and "between" needs a two-element list and is
    /// inclusive at both ends: for between [10,20], a value of "20" gives 20 &gt;= 10 and 20 &lt;=
    /// 20, which is true.
    /// </summary>
    public bool CondMatches(RuleCond c, Dictionary<string, object> p) {
        if (c == null) return true;
        object val;
        if (!p.TryGetValue(c.Param, out val)) return false;
        switch (c.Op) {
            case "eq": return Eq(val, c.Value);
            case "ne": return !Eq(val, c.Value);
            case "in": {
                var arr = c.Value as System.Collections.IList;
                return arr != null && arr.Cast<object>().Any(x => Eq(val, x));
            }
            case "gt": return D(val) > D(c.Value);
            case "ge": return D(val) >= D(c.Value);
            case "lt": return D(val) < D(c.Value);
            case "le": return D(val) <= D(c.Value);
            case "between": {
                var arr = c.Value as System.Collections.IList;
                return arr != null && arr.Count == 2 && D(val) >= D(arr[0]) && D(val) <= D(arr[1]);
            }
        }
        return false;
    }

    /// <summary>
    /// A rule is broken when its If holds and its Then fails. A Then parameter missing from the
    /// variant counts as a failure.
    /// </summary>
    public bool RuleViolated(Variant v) {
        foreach (var r in (Series.rules ?? Enumerable.Empty<Rule>()))
            if (CondMatches(r.If, v.@params) && !CondMatches(r.Then, v.@params)) return true;
        return false;
    }

    // 部分参数集合的规则检查（随选随约束优化）
    public bool RuleViolatedPartial(Dictionary<string, object> p) {
        // Rules whose Then parameter is not chosen yet are skipped, so a partial selection is
        // flagged only once the consequent can actually be judged.
        foreach (var r in (Series.rules ?? Enumerable.Empty<Rule>())) {
            if (!CondMatches(r.If, p)) continue;
            if (!p.ContainsKey(r.Then.Param)) continue;
            if (!CondMatches(r.Then, p)) return true;
        }
        return false;
    }

    public List<Variant> ValidVariants() { return _all.Where(v => !RuleViolated(v)).ToList(); }

    /// <summary>
    /// Every selected key must exist in the variant with an equal value, so an empty selection
    /// matches every variant.
    /// </summary>
    public bool Matches(Variant v, Dictionary<string, object> sel) {
        foreach (var kv in sel) {
            object vv;
            if (!v.@params.TryGetValue(kv.Key, out vv) || !Eq(vv, kv.Value)) return false;
        }
        return true;
    }

    // 随选随约束：在已选条件（不含当前参数）下，每个参数的离散可选值
    public Dictionary<string, List<object>> AllowedOptions(Dictionary<string, object> sel) {
        // For each parameter, the existing choice for that same parameter is left out, so
        // alternatives are judged only against the other choices. For example, with sel {A:1,
        // B:2}, parameter B tries {A:1, B:c} for each candidate c.
        var r = new Dictionary<string, List<object>>();
        foreach (var p in (Series.parameters ?? new List<ParameterDef>())) {
            // Range parameters offer their grid values, falling back to the listed values.
            List<object> cand = (p.type == "range") ? (p.gridValues ?? p.values ?? new List<object>())
                                                   : (p.values ?? new List<object>());
            var others = sel.Where(kv => kv.Key != p.code).ToDictionary(kv => kv.Key, kv => kv.Value);
            var valid = new List<object>();
            foreach (var c in cand) {
                var trial = new Dictionary<string, object>(others); trial[p.code] = c;
                if (ParametricEngine.ValidatePartial(Series, trial) == null) valid.Add(c);
            }
            // 已选值（超出网格的连续浮点）也保留为可选，避免已有输入变空
            if (p.type == "range" && sel.ContainsKey(p.code) && !valid.Any(x => Eq(x, sel[p.code])) &&
                ParametricEngine.DomainValid(p, sel[p.code]))
                valid.Add(sel[p.code]);
            // An off-grid range value that still passes the domain check is kept in the list, so
            // the current entry does not disappear from the options.
            r[p.code] = valid;
        }
        return r;
    }

    // 全部选定 → 解析为变体（可能为空：参数化组合未被展开）
    public Variant Resolve(Dictionary<string, object> sel) {
        // Fewer selected keys than parameters yields null. A complete combination with no matching
        // rule-valid variant also yields null.
        if (sel.Count < (Series.parameters?.Count ?? 0)) return null;
        return ValidVariants().FirstOrDefault(v => Matches(v, sel));
    }
}
}
