/*
 * Unit tests for the catalog core, run against one small parametric series: length L is a range
 * 100–1000 in steps of 50 with grid 100/300/500, class C is C5 or C7, and a rule forces C7 when L
 * is above 300. They cover option filtering, variant resolution, code generation and its error
 * codes, nearest-standard lookup, rule operators, template rendering and domain checks.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using Tortebex.Catalog.Core;
using Xunit;

public class CoreTests {
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    /// <summary>
    /// The T-0500-C5 variant breaks the L&gt;300 ⇒ C7 rule on purpose, so the tests can show
    /// rule-breaking variants being dropped.
    /// </summary>
    static readonly Series S = Json.Deserialize<Series>("{code:'T',mode:'parametric',modelCodeTemplate:'T-{L:pad4}-{C}'," +
        "parameters:[{code:'L',type:'range',min:100,max:1000,step:50,gridValues:[100,300,500]},{code:'C',type:'switch',values:['C5','C7']}]," +
        "rules:[{if:{param:'L',op:'gt',value:300},then:{param:'C',op:'in',value:['C7']}}]," +
        "variants:[{modelCode:'T-0300-C5',params:{L:300,C:'C5'}},{modelCode:'T-0500-C5',params:{L:500,C:'C5'}},{modelCode:'T-0500-C7',params:{L:500,C:'C7'}}]}");
    static readonly Configurator Cfg = new Configurator(S);
    static Dictionary<string, object> Sel(string json) { return Json.Deserialize<Dictionary<string, object>>(json); }

    [Fact]
    public void AllowedOptionsFollowRulesAndKeepTypedValue() {
        var o = Cfg.AllowedOptions(Sel("{L:350}"));
        // With L=350 the L options are the grid values plus the current selection appended, kept
        // as an int; the rule leaves only C7.
        Assert.Equal(new object[] { 100, 300, 500, 350 }, o["L"]);
        Assert.Equal(new object[] { "C7" }, o["C"]);
        // Choosing C5 limits L to grid values that do not trigger the rule, 100 and 300.
        Assert.Equal(new object[] { 100, 300 }, Cfg.AllowedOptions(Sel("{C:'C5'}"))["L"]);
    }

    [Fact]
    public void ResolveGivesValidStandardVariant() {
        // Resolve matches C case-insensitively and returns null for a rule-breaking variant or an
        // incomplete selection.
        Assert.Equal(new[] { "T-0300-C5", "T-0500-C7" }, Cfg.ValidVariants().Select(v => v.modelCode));
        Assert.Equal("T-0300-C5", Cfg.Resolve(Sel("{L:300,C:'c5'}")).modelCode);
        Assert.Null(Cfg.Resolve(Sel("{L:500,C:'C5'}")));
        Assert.Null(Cfg.Resolve(Sel("{L:300}")));
    }

    [Fact]
    public void GenerateRendersCodeAndReportsErrors() {
        var r = ParametricEngine.Generate(S, Cfg, Sel("{L:300,C:'C5'}"));
        Assert.Equal("T-0300-C5", r.ModelCode);
        Assert.True(r.IsStandard);
        Assert.Equal("T-0300-C5", r.Variant.modelCode);
        r = ParametricEngine.Generate(S, Cfg, Sel("{L:350,C:'C7'}"));
        Assert.Equal("T-0350-C7", r.ModelCode);
        Assert.False(r.IsStandard);
        // Error codes: a missing C gives "param", 325 is off the 50 step from 100 so it gives
        // "domain", and 500 with C5 gives "rule".
        foreach (var e in new[] { "param:{L:300}", "domain:{L:325,C:'C5'}", "rule:{L:500,C:'C5'}" })
            Assert.Equal(e.Split(':')[0], ParametricEngine.Generate(S, Cfg, Sel(e.Substring(e.IndexOf(':') + 1))).Error);
        var bad = Json.Deserialize<Series>(Json.Serialize(S));
        bad.modelCodeTemplate = "T-{X}";
        // A template placeholder that names no parameter makes Generate report "template".
        Assert.Equal("template", ParametricEngine.Generate(bad, Cfg, Sel("{L:300,C:'C5'}")).Error);
    }

    [Fact]
    public void NearestStandardSkipsRuleBreakingVariants() {
        Assert.Equal("T-0500-C7", ParametricEngine.NearestStandard(S, Cfg, Sel("{L:450,C:'C7'}")).modelCode);
        // With C5 the nearer T-0500-C5 breaks the rule, so T-0300-C5 is chosen instead.
        Assert.Equal("T-0300-C5", ParametricEngine.NearestStandard(S, Cfg, Sel("{L:450,C:'C5'}")).modelCode);
    }

    [Theory]
    [InlineData("{param:'C',op:'eq',value:'c7'}", true)]
    [InlineData("{param:'C',op:'ne',value:'C7'}", false)]
    [InlineData("{param:'L',op:'in',value:[100,300]}", true)]
    [InlineData("{param:'L',op:'in',value:[100]}", false)]
    [InlineData("{param:'L',op:'between',value:[300,500]}", true)]
    [InlineData("{param:'L',op:'between',value:[301,500]}", false)]
    [InlineData("{param:'L',op:'between',value:[300]}", false)]
    [InlineData("{param:'L',op:'gt',value:300}", false)]
    [InlineData("{param:'L',op:'ge',value:300}", true)]
    [InlineData("{param:'L',op:'lt',value:300.5}", true)]
    [InlineData("{param:'L',op:'le',value:299}", false)]
    [InlineData("{param:'X',op:'eq',value:1}", false)]
    [InlineData("{param:'L',op:'like',value:300}", false)]
    public void RuleOperators(string cond, bool expected) {
        // All cases use L=300, C=C7: eq is case-insensitive, between is inclusive and needs two
        // bounds, gt is strict, and an unknown parameter or operator is false.
        Assert.Equal(expected, Cfg.CondMatches(Json.Deserialize<RuleCond>(cond), Sel("{L:300,C:'C7'}")));
    }

    [Fact]
    public void RenderCodePadsAndFails() {
        var p = Sel("{L:50,C:'C5'}");
        // pad4 zero-pads to four digits, so 50 becomes 0050.
        Assert.Equal("0050-C5/50", ParametricEngine.RenderCode("{L:pad4}-{C}/{L:2}", p));
        // An unclosed brace, an unknown parameter, pad0, a non-numeric pad, and an empty template
        // all give null.
        foreach (var t in new[] { "{L", "{X}", "{L:pad0}", "{L:padx}", "" }) Assert.Null(ParametricEngine.RenderCode(t, p));
    }

    [Fact]
    public void DomainValidChecksMinMaxStepAndValues() {
        var L = S.parameters[0];
        // 350 = 100 + 5×50 and is within range; numeric strings such as "1000" are accepted too.
        Assert.True(ParametricEngine.DomainValid(L, 350));
        Assert.True(ParametricEngine.DomainValid(L, "1000"));
        // 325 is off step, 50 is below min, 1050 is above max, and non-numeric and null values
        // fail.
        foreach (var v in new object[] { 325, 50, 1050, "abc", null }) Assert.False(ParametricEngine.DomainValid(L, v));
        Assert.True(ParametricEngine.DomainValid(S.parameters[1], "c7"));
        Assert.False(ParametricEngine.DomainValid(S.parameters[1], "C9"));
    }
}
