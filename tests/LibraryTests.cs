/*
 * Checks AnimSwitcher's override-controller building and clip list, plus the Invokers helpers.
 * Each call runs inside Host.Output, so a test can assert both the returned value and the exact
 * text logged on failure. Calling a Host member first runs Host's static constructor, which loads
 * the mod once for the whole run.
 */
using System;
using System.IO;
using System.Text;
using AthleticAnims;
using UnityEngine;
using Xunit;

public class LibraryTests {
    /// <summary>
    /// The base controller holds the placeholder clips ph-a, ph-b and ph-c, and the original
    /// controller holds stock clips named Idle and jump. The maps and lists that the tests pass
    /// resolve against these two controllers.
    /// </summary>
    static AnimatorOverrideController MakeAOC(AnimSwitcher.ReplacementMap map, AnimSwitcher.ClipList clips, out string output) {
        var base_rac = Host.Controller("custom", "ph-a", "ph-b", "ph-c");
        var original = Host.Controller("stock", "Idle", "jump");
        AnimatorOverrideController aoc = null;
        output = Host.Output(() => aoc = AnimSwitcher.MakeAOC(base_rac, map, clips, original));
        return aoc;
    }

    [Fact]
    public void MakeAOCGivesNullForAMissingArgument() {
        var rac = Host.Controller("custom", "ph-a");
        var map = new AnimSwitcher.ReplacementMap();
        var clips = new AnimSwitcher.ClipList();
        string output = Host.Output(() => {
            Assert.Null(AnimSwitcher.MakeAOC(null, map, clips, rac));
            Assert.Null(AnimSwitcher.MakeAOC(rac, null, clips, rac));
            Assert.Null(AnimSwitcher.MakeAOC(rac, map, null, rac));
        });
        // These are the log texts the test expects, matched verbatim, quote marks included.
        Assert.Contains("'base_rac' is null", output);
        Assert.Contains("'replacements' is null", output);
        Assert.Contains("'clips is' null", output);
    }

    [Fact]
    public void MakeAOCResolvesListClipsFirstLetsLaterEntriesWinAndSkipsUnknownNames() {
        var listIdle = new AnimationClip { name = "Idle" };
        var clips = new AnimSwitcher.ClipList().Add(listIdle).Add(new AnimationClip { name = "run" });
        var map = new AnimSwitcher.ReplacementMap()
            .Add("ph-a", "Idle")
            .Add("ph-b", "Idle").Add("ph-b", "jump")
            .Add("ph-c", "nothing")
            .Add("ph-unknown", "run");

        // Traced expectations: ph-a gets the list's own Idle instance rather than the stock one,
        // so list clips are looked up first. ph-b is mapped twice, and the later entry "jump"
        // wins. ph-c asks for "nothing", so it keeps its own placeholder clip and a message is
        // logged. ph-unknown is not among the base clips, so it is logged as a missing original.
        var aoc = MakeAOC(map, clips, out string output);

        Assert.Same(listIdle, aoc["ph-a"]);
        Assert.Equal("jump", aoc["ph-b"].name);
        Assert.Equal("ph-c", aoc["ph-c"].name);
        Assert.Contains("replacement clip 'nothing' not found", output);
        Assert.Contains("original clip 'ph-unknown' not found", output);
    }

    [Fact]
    public void ClipListSkipsMissingClipsAndRepeatedControllerNames() {
        // A one-line bundle: the path Assets/a.anim becomes a clip named "a".
        var bundle = AssetBundle.LoadFromStream(new MemoryStream(Encoding.UTF8.GetBytes("Assets/a.anim\n")));
        var clips = new AnimSwitcher.ClipList();
        AnimSwitcher.ClipList chained = null;
        // The null clip and the missing path each only log a message. The stock controller lists
        // Idle twice, yet Idle is added once, so the list ends as a, Idle, jump. Each call returns
        // the same list object.
        string output = Host.Output(() => chained = clips
            .Add(null)
            .AddFromBundle(bundle, "Assets/missing.anim")
            .AddFromBundle(bundle, "Assets/a.anim")
            .AddFromRAC(Host.Controller("stock", "Idle", "Idle", "jump")));

        Assert.Same(clips, chained);
        Assert.Equal(new[] { "a", "Idle", "jump" }, clips.Clips.ConvertAll(x => x.name));
        Assert.Contains("clip reference is null!", output);
        Assert.Contains("failed to load 'Assets/missing.anim'", output);
    }

    [Fact]
    public void InvokersLogAndReturnNullOnEachFailure() {
        // Traced failures: no MethodName yet; then one arg type against zero args; then ToUpper on
        // "text" returns a String where Int32 is expected; then SafeConstruct gets a type name
        // that resolves to nothing.
        var invoker = new Invokers.SafeInvoker { Instance = "text", ExpectedReturnType = "System.Int32" };
        string output = Host.Output(() => {
            Assert.Null(invoker.Run());
            invoker.MethodName = "ToUpper";
            Assert.Null(invoker.Run(new object[0], new[] { typeof(string) }));
            Assert.Null(invoker.Run(new object[0], Type.EmptyTypes));
            Assert.Null(Invokers.SafeConstruct("No.Such.Type", new Type[0], new object[0]));
        });
        Assert.Contains("empty MethodName", output);
        Assert.Contains("inconsistent arg_types/args arrays lengths (1 vs 0)", output);
        Assert.Contains("wrong return type, got System.String, expected System.Int32", output);
        Assert.Contains("name No.Such.Type not found", output);
    }
}
