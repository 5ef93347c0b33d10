// Does the game's part for the plug-in: loads Waterfall, builds parts as their configs would,
// starts the modules, steps the fixed update, stages or clicks where the player would, and
// prints what each module did.
using System;
using System.Linq;
using RFAOne;
using UnityEngine;
using Waterfall;

static class Program
{
    static void Main()
    {
        // Registers the assembly holding ModuleWaterfallFX under the name "Waterfall", as the
        // game's loader would, before any part is built; the list is static, so this one entry
        // serves every scene below.
        AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly { name = "Waterfall", assembly = typeof(ModuleWaterfallFX).Assembly });
        HighLogic.LoadedSceneIsFlight = true;
        ClusterPlume();
        FairingSeparator();
        FairingJettison();
        FairingShield();
        Ignitions();
    }

    /// <summary>
    /// Calls OnStart(Flying) once on each module of the given parts, in array order and then in
    /// module order.
    /// </summary>
    static void Start(Part[] parts)
    {
        foreach (PartModule m in parts.SelectMany(p => p.Modules)) m.OnStart(StartState.Flying);
    }

    static void Step(int steps, Part[] parts)
    {
        // Each step is one UnityLoop.FixedStep, worth TimeWarp.fixedDeltaTime = 0.02 s, so 26
        // steps cover 0.52 s.
        for (int i = 0; i < steps; i++) UnityLoop.FixedStep(parts);
    }

    // a fairing half 1 m tall whose renderer lies 1 m off its axis
    static Part Half(Part basePart, string node)
    {
        Part half = basePart.Attach(new Part("Half on " + node), node);
        // The part sits at the origin, so centre (1, 0.5, 0) and size (0.2, 1, 2) give extents
        // (0.1, 0.5, 1): the renderer spans y 0 to 1 and lies 1 m out along +x.
        half.components.Add(new Renderer { bounds = new Bounds(new Vector3(1f, 0.5f, 0f), new Vector3(0.2f, 1f, 2f)) });
        half.fxGroups.Add(new FXGroup { name = "decouple" });
        return half;
    }

    static void ClusterPlume()
    {
        Console.WriteLine("== Cluster plume");
        Part cluster = new Part("Cluster");
        ModuleRFAClusterPlume plume = cluster.AddModule(new ModuleRFAClusterPlume());
        for (int i = 1; i <= 9; i++)
        {
            // Nodes bottom01 to bottom09, each engine lit at 0.8; the tests show that a Waterfall
            // module with another id gets no controller values.
            Part engine = cluster.Attach(new Part("Engine " + i), "bottom0" + i);
            engine.AddModule(new ModuleEngines { EngineIgnited = true, currentThrottle = 0.8f });
            engine.AddModule(new ModuleWaterfallFX { moduleID = "HelixClusterFX" });
        }
        // Attach moved each engine into the cluster's vessel, so index 0 is the cluster and 1 to 9
        // are the engines: parts[5] is Engine 5, and fx[0] is Engine 1 on bottom01, which the
        // printout calls the centre.
        Part[] parts = cluster.vessel.parts.ToArray();
        ModuleWaterfallFX[] fx = parts.Skip(1).Select(p => p.FindModuleImplementing<ModuleWaterfallFX>()).ToArray();
        Start(parts);
        for (int step = 1; step <= 36; step++)
        {
            // The flameout starts at step 32, 0.64 s, while the engine stays marked ignited.
            if (step == 32) parts[5].FindModuleImplementing<ModuleEngines>().flameout = true;
            UnityLoop.FixedStep(parts);
            // Prints at steps 1, 6, ..., 31 and the last step 36, that is at 0.02 s, 0.12 s, ...,
            // 0.62 s and 0.72 s.
            if (step % 5 == 1 || step == 36)
                Console.WriteLine("{0:0.00} s{1}: merge {2:0.000}, centre clusterThrottle {3:0.000}, other eight {4}", step * TimeWarp.fixedDeltaTime,
                    step >= 32 ? " (engine 5 flamed out)" : "", plume.merge, fx[0].controllerValues["clusterThrottle"],
                    string.Join(" ", fx.Skip(1).Select(f => f.controllerValues["clusterThrottle"])));
        }
    }

    static void FairingSeparator()
    {
        Console.WriteLine("== Fairing separator");
        Part basePart = new Part("Base");
        Part[] halves = { Half(basePart, "fairing1"), Half(basePart, "fairing2"), Half(basePart, "fairing3") };
        ModuleRFAFairingSeparator[] seps = halves.Select(h => h.AddModule(new ModuleRFAFairingSeparator())).ToArray();
        // The tests show that OnActive leaves a half attached when its staging is off, so only
        // half 1 separates in the staging loop.
        seps[1].stagingEnabled = seps[2].stagingEnabled = false;
        // Taken before staging, so the fixed steps still reach the halves after they move to
        // vessels of their own.
        Part[] parts = basePart.vessel.parts.ToArray();
        Start(parts);
        Console.WriteLine(seps[0].GetInfo() + " Stageable: " + seps[0].IsStageable());

        Console.WriteLine("staging all three halves");
        foreach (ModuleRFAFairingSeparator s in seps)
            if (s.IsStageable()) s.OnActive();
        // No fixed step has run yet; the tests expect half 1 already detached with one burst but
        // zero impulse.
        Report(halves, basePart);
        Step(1, parts);
        Console.WriteLine("one fixed step later (the nose is 1 m above the centre of mass: the angular impulse is the nose share)");
        Report(halves, basePart);

        Console.WriteLine("the player clicks \"Jettison fairing\" on half 2 and fires the action on half 3");
        // PartModule's constructor filled Events with every [KSPEvent] method, so this runs
        // JettisonEvent as a menu click would.
        seps[1].Events["JettisonEvent"].Invoke();
        seps[2].JettisonAction(new KSPActionParam());
        Step(1, parts);
        Report(halves, basePart);
    }

    static void Report(Part[] halves, Part basePart)
    {
        for (int i = 0; i < halves.Length; i++)
        {
            Part h = halves[i];
            ModuleRFAFairingSeparator s = h.FindModuleImplementing<ModuleRFAFairingSeparator>();
            // Impulses are running sums since the part was built; the node column reads the base's
            // fairing1 to fairing3, which decouple empties.
            Console.WriteLine("  half {0}: parent {1}, base node {2}, FX bursts {3}, impulse {4}, angular impulse {5}, stageable {6}, event active {7}",
                i + 1, h.parent == null ? "none" : h.parent.partInfo.title,
                basePart.FindAttachNode("fairing" + (i + 1)).attachedPart == null ? "empty" : "holds it",
                h.findFxGroup("decouple").bursts, h.Rigidbody.impulse, h.Rigidbody.angularImpulse, s.IsStageable(), s.Events["JettisonEvent"].active);
        }
    }

    static void FairingJettison()
    {
        Console.WriteLine("== Fairing jettison");
        Part basePart = new Part("Base");
        Part half = Half(basePart, "fairing1");
        half.AddModule(new ModuleRFAFairingJettison());
        // A fixed array, not the vessel list, so the half is still stepped after decouple gives it
        // a vessel of its own.
        Part[] parts = { basePart, half };
        Start(parts);
        Console.WriteLine("another module decouples the half");
        // The half is decoupled by Part itself, not by the jettison module; the tests expect no
        // push on the first detached step and 0.3 with nose share 0.105 on the second.
        half.decouple(0f);
        for (int step = 1; step <= 2; step++)
        {
            Step(1, parts);
            Console.WriteLine("  detached step {0}: impulse {1}, angular impulse {2}", step, half.Rigidbody.impulse, half.Rigidbody.angularImpulse);
        }
    }

    static void FairingShield()
    {
        Console.WriteLine("== Fairing shield");
        Part basePart = new Part("Base");
        ModuleRFAFairingShield shield = basePart.AddModule(new ModuleRFAFairingShield());
        Part half = Half(basePart, "fairing1");
        ModuleRFAFairingSeparator sep = half.AddModule(new ModuleRFAFairingSeparator());
        Half(basePart, "fairing2");
        // Payloads at world heights 2 m and 7 m; in the tests only the lower one is shielded.
        Part inside = basePart.Attach(new Part("Payload inside", 0f, 2f, 0f), "top");
        Part outside = basePart.Attach(new Part("Payload outside", 0f, 7f, 0f), "top2");
        Part[] parts = basePart.vessel.parts.ToArray();
        Start(parts);
        Step(26, parts);
        Console.WriteLine("after 0.5 s: status \"{0}\", inside shielded {1}, outside shielded {2}", shield.status, inside.shields.Count > 0, outside.shields.Count > 0);
        Console.WriteLine("half on fairing1 is staged");
        sep.OnActive();
        Step(26, parts);
        Console.WriteLine("after 0.5 s: status \"{0}\", inside shielded {1}, outside shielded {2}", shield.status, inside.shields.Count > 0, outside.shields.Count > 0);
    }

    static void Ignitions()
    {
        Console.WriteLine("== Ignitions");
        Part part = new Part("Engine");
        ModuleEngines eng = part.AddModule(new ModuleEngines());
        ModuleRFAIgnitions ign = part.AddModule(new ModuleRFAIgnitions { ignitions = 2 });
        Part[] parts = { part };
        Start(parts);
        Console.WriteLine("  ignitions left {0}", ign.ignitionsLeft);
        for (int i = 1; i <= 2; i++)
        {
            // Shutting down and stepping lets the module see the engine off before the relight;
            // each lighting is expected to use one ignition.
            eng.Shutdown();
            Step(1, parts);
            eng.EngineIgnited = true;
            eng.currentThrottle = 1f;
            Step(1, parts);
            Console.WriteLine("  lit {0}: ignitions left {1}, allowRestart {2}", i, ign.ignitionsLeft, eng.allowRestart);
        }

        Console.WriteLine("the engine is reloaded from the save and lit a third time");
        Part reloaded = new Part("Engine");
        eng = reloaded.AddModule(new ModuleEngines());
        // A fresh module that gets back only ignitionsUsed, as a persistent field would after a
        // reload; with 2 of 2 used, the tests expect this lighting to leave the engine shut down.
        ign = reloaded.AddModule(new ModuleRFAIgnitions { ignitions = 2, ignitionsUsed = ign.ignitionsUsed });
        parts = new[] { reloaded };
        Start(parts);
        eng.EngineIgnited = true;
        eng.currentThrottle = 1f;
        Step(1, parts);
        Console.WriteLine("  lit 3: ignited {0}, ignitions left {1}, allowRestart {2}", eng.EngineIgnited, ign.ignitionsLeft, eng.allowRestart);

        Part free = new Part("Unlimited engine");
        free.AddModule(new ModuleEngines());
        // ignitions is left at 0, which the tests show reports "Unlimited".
        ign = free.AddModule(new ModuleRFAIgnitions());
        Start(new[] { free });
        Console.WriteLine("  ignitions = 0: ignitions left {0}", ign.ignitionsLeft);
    }
}
