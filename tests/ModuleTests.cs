/*
 * xUnit tests for the four RFAOne modules. Each test builds fresh parts through the helpers, calls
 * OnStart on all their modules and then advances them with UnityLoop fixed steps. It then checks
 * what the modules left in public state: the plume's merge value and the Waterfall controller
 * values, the impulses and angular impulses on the Rigidbody, the parts' shield lists and the
 * ignition counters. The constructor sets up the static scene and the loaded-assembly entry before
 * each test.
 */
using System.Linq;
using RFAOne;
using UnityEngine;
using Waterfall;
using Xunit;

// the scene, the loaded assemblies and the bridge's one-time lookup are shared static state
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ModuleTests
{
    public ModuleTests()
    {
        HighLogic.LoadedSceneIsFlight = true;
        // The list is static and outlives each test instance, so without this check it would gain
        // one entry per test.
        if (!AssemblyLoader.loadedAssemblies.Any(a => a.name == "Waterfall"))
            AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly { name = "Waterfall", assembly = typeof(ModuleWaterfallFX).Assembly });
    }

    /// <summary>
    /// Snapshots the vessel at call time, so a part that is later decoupled onto a vessel of its
    /// own still gets stepped.
    /// </summary>
    static Part[] Started(Part root)
    {
        Part[] parts = root.vessel.parts.ToArray();
        foreach (PartModule m in parts.SelectMany(p => p.Modules)) m.OnStart(StartState.Flying);
        return parts;
    }

    static void Step(int steps, Part[] parts)
    {
        for (int i = 0; i < steps; i++) UnityLoop.FixedStep(parts);
    }

    // a cluster with the given engines lit at 0.8, each with a Waterfall module of that id
    static Part Cluster(int engines, string moduleID = "HelixClusterFX")
    {
        Part cluster = new Part("Cluster");
        cluster.AddModule(new ModuleRFAClusterPlume());
        for (int i = 1; i <= engines; i++)
        {
            Part e = cluster.Attach(new Part("Engine"), "bottom0" + i);
            e.AddModule(new ModuleEngines { EngineIgnited = true, currentThrottle = 0.8f });
            e.AddModule(new ModuleWaterfallFX { moduleID = moduleID });
        }
        return cluster;
    }

    /// <summary>
    /// The engine index is the attach order, with 0 on bottom01; NaN marks a controller that was
    /// never set, which is not the same as a value of 0.
    /// </summary>
    static float Controller(Part cluster, int engine)
    {
        ModuleWaterfallFX fx = cluster.attachNodes[engine].attachedPart.FindModuleImplementing<ModuleWaterfallFX>();
        return fx.controllerValues.TryGetValue("clusterThrottle", out float v) ? v : float.NaN;
    }

    // a fairing half whose renderer lies 1 m off its axis, nose 1 m up
    static Part Half(Part basePart, string node)
    {
        Part half = basePart.Attach(new Part("Half"), node);
        half.components.Add(new Renderer { bounds = new Bounds(new Vector3(1f, 0.5f, 0f), new Vector3(0.2f, 1f, 2f)) });
        half.fxGroups.Add(new FXGroup { name = "decouple" });
        return half;
    }

    /// <summary>
    /// For a force (F, 0, 0) applied at height y above the part, Cross gives angular z = -y·F. So
    /// nose is the sum of force times height over all pushes, compared to 4 decimal places.
    /// </summary>
    static void AssertPush(Part half, float impulse, float nose)
    {
        Assert.Equal(impulse, half.Rigidbody.impulse.x, 4);
        Assert.Equal(-nose, half.Rigidbody.angularImpulse.z, 4);
    }

    [Fact]
    public void ClusterPlume_NineRunningEngines_BlendMergeAndDriveCentre()
    {
        Part cluster = Cluster(9);
        Part[] parts = Started(cluster);
        Step(15, parts);
        ModuleRFAClusterPlume plume = cluster.FindModuleImplementing<ModuleRFAClusterPlume>();
        // 15 steps are 0.3 s, where merge is expected to be halfway.
        Assert.InRange(plume.merge, 0.49f, 0.51f);
        // After 31 steps in all (0.62 s), merge is expected to be fully at 1. At that point the
        // first engine carries the 0.8 throttle and the other eight read exactly 0.
        Step(16, parts);
        Assert.Equal(1f, plume.merge);
        Assert.Equal(0.8f, Controller(cluster, 0), 4);
        for (int i = 1; i < 9; i++) Assert.Equal(0f, Controller(cluster, i));
    }

    [Fact]
    public void ClusterPlume_FewEnginesOrOneOff_KeepsMergeAtZero()
    {
        Part small = Cluster(8);
        // Eight engines and 40 steps (0.8 s): merge never leaves 0.
        Step(40, Started(small));
        Assert.Equal(0f, small.FindModuleImplementing<ModuleRFAClusterPlume>().merge);

        Part cluster = Cluster(9);
        Part[] parts = Started(cluster);
        Step(31, parts);
        // attachNodes[4] is bottom05, the fifth engine; it is shut down once merge has reached 1,
        // and 30 more steps must bring merge back to 0.
        cluster.attachNodes[4].attachedPart.FindModuleImplementing<ModuleEngines>().Shutdown();
        Step(30, parts);
        Assert.Equal(0f, cluster.FindModuleImplementing<ModuleRFAClusterPlume>().merge, 4);
    }

    [Fact]
    public void ClusterPlume_OtherModuleID_IsNotDriven()
    {
        Part cluster = Cluster(9, "OtherFX");
        Step(31, Started(cluster));
        Assert.Equal(1f, cluster.FindModuleImplementing<ModuleRFAClusterPlume>().merge);
        // Merge still reaches 1, but a module whose id differs is never written to.
        Assert.True(float.IsNaN(Controller(cluster, 0)));
        Assert.True(float.IsNaN(Controller(cluster, 1)));
    }

    [Fact]
    public void Separator_Staging_DetachesThenPushesOutwardWithNoseShare()
    {
        Part basePart = new Part("Base");
        Part half = Half(basePart, "fairing1");
        ModuleRFAFairingSeparator sep = half.AddModule(new ModuleRFAFairingSeparator());
        Part[] parts = Started(basePart);
        // Staging is done without any step: the half is expected detached on a new vessel with one
        // burst, and pushed only by the next fixed step.
        sep.OnActive();
        Assert.Null(half.parent);
        Assert.Null(basePart.FindAttachNode("fairing1").attachedPart);
        Assert.Equal(1, half.findFxGroup("decouple").bursts);
        Assert.DoesNotContain(half, basePart.vessel.parts);
        AssertPush(half, 0f, 0f);
        Step(1, parts);
        AssertPush(half, 1.5f, 0.6f);
        Assert.False(sep.IsStageable());
        Assert.False(sep.Events["JettisonEvent"].active);
    }

    [Fact]
    public void Separator_StagingOff_OnlyEventSeparates_OnceAndOnlyWithParent()
    {
        Part basePart = new Part("Base");
        Part half = Half(basePart, "fairing1");
        ModuleRFAFairingSeparator sep = half.AddModule(new ModuleRFAFairingSeparator { stagingEnabled = false });
        Part[] parts = Started(basePart);
        sep.OnActive();
        Assert.Same(basePart, half.parent);
        // Both the event and the action are called, yet one burst and a single push are expected,
        // so the second call must do nothing.
        sep.Events["JettisonEvent"].Invoke();
        sep.JettisonAction(null);
        Step(2, parts);
        Assert.Null(half.parent);
        Assert.Equal(1, half.findFxGroup("decouple").bursts);
        AssertPush(half, 1.5f, 0.6f);

        // This half has no parent before its module is added, so JettisonEvent is expected neither
        // to separate it nor to fire the burst.
        Part loose = Half(new Part("Base"), "fairing1");
        loose.decouple(0f);
        ModuleRFAFairingSeparator looseSep = loose.AddModule(new ModuleRFAFairingSeparator());
        looseSep.JettisonEvent();
        Assert.False(looseSep.separated);
        Assert.Equal(0, loose.findFxGroup("decouple").bursts);
    }

    static Part JettisonHalf(bool jettisoned, out Part[] parts)
    {
        Part half = Half(new Part("Base"), "fairing1");
        half.AddModule(new ModuleRFAFairingJettison { jettisoned = jettisoned });
        // Started is given the base, so the half stays in the array after it is decoupled.
        parts = Started(half.parent);
        return half;
    }

    [Fact]
    public void Jettison_DecoupledElsewhere_KickedOnSecondDetachedStep()
    {
        Part half = JettisonHalf(false, out Part[] parts);
        half.decouple(0f);
        Step(1, parts);
        AssertPush(half, 0f, 0f);
        Step(1, parts);
        AssertPush(half, 0.3f, 0.105f);
    }

    [Fact]
    public void Jettison_AttachedStepResetsCount_AndJettisonedAtStartGetsNoKick()
    {
        Part half = JettisonHalf(false, out Part[] parts);
        Part basePart = half.parent;
        // Setting parent by hand, without decouple, leaves the vessel as it is. One attached step
        // between detached steps is expected to restart the count, so the kick again waits for the
        // second detached step.
        half.parent = null;
        Step(1, parts);
        half.parent = basePart;
        Step(1, parts);
        half.parent = null;
        Step(1, parts);
        AssertPush(half, 0f, 0f);
        Step(1, parts);
        AssertPush(half, 0.3f, 0.105f);

        // A module loaded as already jettisoned gets no kick, even after three detached steps.
        Part done = JettisonHalf(true, out Part[] doneParts);
        done.decouple(0f);
        Step(3, doneParts);
        AssertPush(done, 0f, 0f);
    }

    // a base with halves on fairing1 and fairing2, one payload inside and one above the shield
    static ModuleRFAFairingShield Fairing(out Part[] parts, out Part inside, out Part outside)
    {
        Part basePart = new Part("Base");
        ModuleRFAFairingShield shield = basePart.AddModule(new ModuleRFAFairingShield());
        Half(basePart, "fairing1");
        Half(basePart, "fairing2");
        // The inside payload sits at (0, 2, 0.5), the outside one at y 7.
        inside = basePart.Attach(new Part("Inside", 0f, 2f, 0.5f), "top");
        outside = basePart.Attach(new Part("Outside", 0f, 7f, 0f), "top2");
        parts = Started(basePart);
        // 26 steps, 0.52 s.
        Step(26, parts);
        return shield;
    }

    [Fact]
    public void Shield_Closed_ShieldsInsideOnly()
    {
        ModuleRFAFairingShield shield = Fairing(out _, out Part inside, out Part outside);
        Assert.Equal("1 part(s) shielded", shield.status);
        Assert.Equal(new IAirstreamShield[] { shield }, inside.shields);
        Assert.Empty(outside.shields);
    }

    [Fact]
    public void Shield_OpenOrDestroyed_ReleasesEveryShield()
    {
        ModuleRFAFairingShield shield = Fairing(out Part[] parts, out Part inside, out _);
        // Losing one half is expected to set the status to "Open" and empty the inside part's
        // shields.
        shield.part.FindAttachNode("fairing2").attachedPart.decouple(0f);
        Step(26, parts);
        Assert.Equal("Open", shield.status);
        Assert.Empty(inside.shields);

        shield = Fairing(out _, out inside, out _);
        // Called directly, as on destruction; every shield is expected to be released without any
        // step.
        shield.OnDestroy();
        Assert.Empty(inside.shields);
    }

    static ModuleEngines Engine(int ignitions, bool lit, out ModuleRFAIgnitions ign, out Part[] parts)
    {
        Part part = new Part("Engine");
        ModuleEngines eng = part.AddModule(new ModuleEngines { EngineIgnited = lit });
        ign = part.AddModule(new ModuleRFAIgnitions { ignitions = ignitions });
        parts = Started(part);
        return eng;
    }

    /// <summary>
    /// Shutdown zeroes the throttle and nothing raises it again here, so a lighting counts on
    /// EngineIgnited alone. The first step lets the module see the engine off, the second lets it
    /// see the engine lit.
    /// </summary>
    static void Relight(ModuleEngines eng, Part[] parts)
    {
        eng.Shutdown();
        Step(1, parts);
        eng.EngineIgnited = true;
        Step(1, parts);
    }

    [Fact]
    public void Ignitions_EachLightingUsesOne_PastCountIsShutDown()
    {
        ModuleEngines eng = Engine(2, false, out ModuleRFAIgnitions ign, out Part[] parts);
        // ignitionsLeft is text, so the counts compare as strings.
        Assert.Equal("2", ign.ignitionsLeft);
        Relight(eng, parts);
        Assert.Equal("1", ign.ignitionsLeft);
        Relight(eng, parts);
        Assert.Equal("0", ign.ignitionsLeft);
        Assert.False(eng.allowRestart);
        // A third lighting past the count is expected to leave the engine unlit, with
        // ignitionsUsed still at 2.
        Relight(eng, parts);
        Assert.False(eng.EngineIgnited);
        Assert.Equal(2, ign.ignitionsUsed);
    }

    [Fact]
    public void Ignitions_ZeroIsUnlimited_AndLitAtStartIsNotCounted()
    {
        ModuleEngines eng = Engine(0, false, out ModuleRFAIgnitions ign, out Part[] parts);
        for (int i = 0; i < 3; i++) Relight(eng, parts);
        Assert.True(eng.EngineIgnited);
        Assert.True(eng.allowRestart);
        Assert.Equal("Unlimited", ign.ignitionsLeft);

        // An engine already lit at start is expected not to use an ignition; only the later
        // relight counts.
        eng = Engine(1, true, out ign, out parts);
        Step(2, parts);
        Assert.Equal(0, ign.ignitionsUsed);
        Relight(eng, parts);
        Assert.Equal(1, ign.ignitionsUsed);
        Assert.True(eng.EngineIgnited);
    }
}
