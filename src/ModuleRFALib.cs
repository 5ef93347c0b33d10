/*
 * Drives Waterfall plume controllers through reflection and adds four independent flight
 * behaviours: a merged cluster plume, a sideways kick for fairings detached by another module,
 * airstream shielding inside a closed fairing, and a limited ignition count. WaterfallBridge looks
 * up the Waterfall type and its SetControllerValue overload once, then sets one controller value
 * on a matching module of a given part. The cluster module polls the engines on its prefixed nodes
 * at each physics step and blends a merge value. It sends that value to the centre engine's plume
 * and zero to the others. The other modules poll part state in their own FixedUpdate.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

// ModuleRFA family.
//
// ModuleRFAClusterPlume - shows one merged plume once the whole central cluster is running
// ModuleRFAFairingSeparator - sideways fairing halves with a real push, no stage comb
namespace RFAOne
{
    // WaterfallBridge drives ModuleWaterfallFX.SetControllerValue through reflection, so there is
    // no hard dependency on Waterfall. Either the float or the float[] overload is used,
    // and only modules whose moduleID matches are driven
    internal static class WaterfallBridge
    {
        /// <summary>
        /// The flag is set before any lookup, so a failed search is never retried and the remaining
        /// fields stay null.
        /// </summary>
        private static bool init;
        private static Type wfType;
        private static MethodInfo setValue;
        private static bool arrayArg;
        private static FieldInfo idField;
        private static PropertyInfo idProp;

        private static void Init()
        {
            if (init) return;
            init = true;
            // If several loaded assemblies carry this name, the last one's type is kept.
            foreach (AssemblyLoader.LoadedAssembly la in AssemblyLoader.loadedAssemblies)
                if (la.name == "Waterfall") wfType = la.assembly.GetType("Waterfall.ModuleWaterfallFX");
            if (wfType == null)
            {
                Debug.Log("[RFAOne] Waterfall not installed - cluster plume disabled");
                return;
            }
            foreach (MethodInfo m in wfType.GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                if (m.Name != "SetControllerValue") continue;
                ParameterInfo[] pi = m.GetParameters();
                if (pi.Length != 2 || pi[0].ParameterType != typeof(string)) continue;
                // The float overload wins: finding it ends the search, while a float[] match keeps
                // looking and a later float match can replace it.
                if (pi[1].ParameterType == typeof(float)) { setValue = m; arrayArg = false; break; }
                if (pi[1].ParameterType == typeof(float[])) { setValue = m; arrayArg = true; }
            }
            idField = wfType.GetField("moduleID", BindingFlags.Public | BindingFlags.Instance);
            // The module ID is read from a public field if one exists, otherwise from a public
            // property.
            if (idField == null) idProp = wfType.GetProperty("moduleID", BindingFlags.Public | BindingFlags.Instance);
            Debug.Log("[RFAOne] Waterfall bridge ready: SetControllerValue "
                + (setValue != null ? "found" : "NOT FOUND") + (arrayArg ? " (array)" : ""));
        }

        /// <summary>
        /// Sets the controller on the first Waterfall module of the part whose ID matches, then
        /// stops; any later matching modules on that part are not driven.
        /// </summary>
        public static void Push(Part p, string moduleID, string controller, float value)
        {
            Init();
            if (setValue == null || p == null) return;
            for (int i = 0; i < p.Modules.Count; i++)
            {
                PartModule m = p.Modules[i];
                if (!wfType.IsInstanceOfType(m)) continue;
                object id;
                if (idField != null) id = idField.GetValue(m);
                else if (idProp != null) id = idProp.GetValue(m, null);
                else id = null;
                // An ID that reads as null, or cannot be read at all, counts as a match.
                if (id != null && (string)id != moduleID) continue;
                object arg;
                // For the array overload the value is wrapped in a one-element array.
                if (arrayArg) arg = new float[] { value }; else arg = value;
                try { setValue.Invoke(m, new object[] { controller, arg }); }
                catch (Exception ex)
                {
                    Debug.LogWarning("[RFAOne] SetControllerValue failed: " + ex.Message);
                    // The method is static, so a single failed call turns off all later pushes for
                    // every part.
                    setValue = null;
                }
                return;
            }
        }
    }

    public class ModuleRFAClusterPlume : PartModule
    {
        [KSPField]
        public string nodePrefix = "bottom";          // cluster nodes are named bottom01..bottomNN
        [KSPField]
        public string centerNode = "bottom01";
        [KSPField]
        public string waterfallModuleID = "HelixClusterFX";
        [KSPField]
        public string controllerName = "clusterThrottle";
        [KSPField]
        public int minEngines = 9;
        [KSPField]
        public float blendTime = 0.6f;
        [KSPField(guiActive = true, guiName = "Merged plume", guiFormat = "P0")]
        public float merge;

        public void FixedUpdate()
        {
            if (!HighLogic.LoadedSceneIsFlight || vessel == null) return;
            int total = 0, running = 0;
            Part center = null;
            ModuleEngines centerEng = null;
            for (int i = 0; i < part.attachNodes.Count; i++)
            {
                AttachNode n = part.attachNodes[i];
                // Only occupied nodes whose ID begins with the prefix count; with the defaults the
                // centre node bottom01 is one of them.
                if (n.attachedPart == null || !n.id.StartsWith(nodePrefix)) continue;
                ModuleEngines me = n.attachedPart.FindModuleImplementing<ModuleEngines>();
                if (me == null) continue;
                total++;
                // An engine counts as running only if it is lit, not flamed out, operational and
                // above 1% throttle.
                if (me.EngineIgnited && !me.flameout && me.isOperational && me.currentThrottle > 0.01f) running++;
                if (n.id == centerNode) { center = n.attachedPart; centerEng = me; }
                else
                    WaterfallBridge.Push(n.attachedPart, waterfallModuleID, controllerName, 0f);
            }
            // With minEngines 9 and nine engines attached, all nine must run; if one stops the
            // target drops to 0, and with fewer than nine attached it never merges.
            float target = (total >= minEngines && running == total) ? 1f : 0f;
            // Each step moves merge by fixedDeltaTime/blendTime; for example, 0.02/0.6 is about
            // 0.033, so a full blend takes about 30 steps, or 0.6 s. The Max keeps a zero
            // blendTime from dividing by zero.
            merge = Mathf.MoveTowards(merge, target, TimeWarp.fixedDeltaTime / Mathf.Max(0.01f, blendTime));
            if (center != null)
                WaterfallBridge.Push(center, waterfallModuleID, controllerName,
                    merge * (centerEng != null ? centerEng.currentThrottle : 0f));
        }
    }

    // a fairing that is detached by some other module gets a sideways kick once it is free
    public class ModuleRFAFairingJettison : PartModule
    {
        [KSPField]
        public float impulse = 0.3f;                  // sideways impulse across the fairing diameter
        [KSPField]
        public float topFraction = 0.35f;             // share applied up at the nose

        [KSPField(isPersistant = true)]
        public bool jettisoned;
        /// <summary>
        /// Armed only when started in flight while attached and not yet jettisoned, so a part that
        /// loads already detached never gets a kick.
        /// </summary>
        private bool armed;
        private int detachedFrames;

        public override void OnStart(StartState state)
        {
            armed = HighLogic.LoadedSceneIsFlight && !jettisoned && part.parent != null;
        }

        // two frames of settle after the part has lost its parent before the kick is applied
        public void FixedUpdate()
        {
            if (!armed || jettisoned || !HighLogic.LoadedSceneIsFlight) return;
            // While a parent is present the settle count resets.
            if (part.parent != null) { detachedFrames = 0; return; }
            // The first detached step raises the count to 1 and returns; the second reaches 2 and
            // applies the kick.
            if (++detachedFrames < 2) return;

            // The flag is set before the rigidbody check, so a part with no rigidbody at this
            // point is never kicked later.
            jettisoned = true;
            Rigidbody rb = part.Rigidbody;
            if (rb == null) return;

            Vector3 axis = part.transform.up;
            Bounds b = new Bounds(part.transform.position, Vector3.zero);
            bool any = false;
            foreach (Renderer r in part.GetComponentsInChildren<Renderer>())
                if (r.enabled)
                {
                    if (!any) { b = r.bounds; any = true; }
                    else b.Encapsulate(r.bounds);
                }

            Vector3 outward = Vector3.ProjectOnPlane(b.center - part.transform.position, axis);
            if (outward.sqrMagnitude < 1e-6f) outward = part.transform.right;
            outward.Normalize();

            // the nose: the bounds centre moved along the part axis by the bounds' extent on that axis
            Vector3 absAxis = new Vector3(Mathf.Abs(axis.x), Mathf.Abs(axis.y), Mathf.Abs(axis.z));
            // The nose is kept in world space because the force is applied at once; for example, a
            // bounds centre 2 m up with extents (1,3,1) and axis (0,1,0) puts the nose 5 m up.
            Vector3 top = b.center + axis * Vector3.Dot(b.extents, absAxis);

            // With the defaults 0.3 and 0.35, 0.105 goes to the nose and 0.195 to the centre of
            // mass.
            rb.AddForceAtPosition(outward * impulse * topFraction, top, ForceMode.Impulse);
            rb.AddForce(outward * impulse * (1f - topFraction), ForceMode.Impulse);
        }
    }

    // shields the parts inside a closed fairing from the airstream while every fairing node
    // is still attached
    public class ModuleRFAFairingShield : PartModule, IAirstreamShield
    {
        /// <summary>
        /// Node IDs are separated by commas; whitespace around each ID is trimmed.
        /// </summary>
        [KSPField]
        public string fairingNodes = "fairing1,fairing2";
        [KSPField]
        public float shieldBottom = 0.28f;            // metres above the part origin
        [KSPField]
        public float shieldTop = 5.8f;
        [KSPField]
        public float shieldRadius = 0.97f;

        [KSPField(guiActive = true, guiName = "Fairing shielding")]
        public string status = "";

        private List<Part> shielded = new List<Part>();
        private bool closed;
        private float timer;

        /// <summary>
        /// Reports the state from the last scan, not a live check.
        /// </summary>
        public bool ClosedAndLocked() { return closed; }
        public Vessel GetVessel() { return vessel; }
        public Part GetPart() { return part; }

        public void FixedUpdate()
        {
            if (!HighLogic.LoadedSceneIsFlight || vessel == null) return;
            timer += TimeWarp.fixedDeltaTime;
            // The scan runs at most once per half second of physics time.
            if (timer < 0.5f) return;
            timer = 0f;

            string[] nodeIds = fairingNodes.Split(',');
            closed = true;
            List<Part> fairingParts = new List<Part>();
            for (int i = 0; i < nodeIds.Length; i++)
            {
                AttachNode n = part.FindAttachNode(nodeIds[i].Trim());
                // A missing or empty fairing node marks the fairing open. The partial list of fairing
                // parts is then never used.
                if (n == null || n.attachedPart == null) { closed = false; break; }
                fairingParts.Add(n.attachedPart);
            }

            List<Part> next = new List<Part>();
            if (closed)
                for (int i = 0; i < vessel.parts.Count; i++)
                {
                    Part v = vessel.parts[i];
                    if (v == part || fairingParts.Contains(v)) continue;
                    // In the part's local frame y runs along the fairing axis, so the test is a
                    // cylinder around that axis.
                    Vector3 rel = part.transform.InverseTransformPoint(v.transform.position);
                    // With the defaults, a part origin counts as inside if it sits strictly
                    // between 0.28 and 5.8 m up and less than 0.97 m from the axis.
                    if (rel.y <= shieldBottom || rel.y >= shieldTop) continue;
                    if (Mathf.Sqrt(rel.x * rel.x + rel.z * rel.z) >= shieldRadius) continue;
                    next.Add(v);
                }

            // The old and new sets are compared, so only parts that left lose the shield and only
            // new arrivals gain it, with no repeat AddShield calls.
            for (int i = 0; i < shielded.Count; i++)
                if (shielded[i] != null && !next.Contains(shielded[i])) shielded[i].RemoveShield(this);
            for (int i = 0; i < next.Count; i++)
                if (!shielded.Contains(next[i])) next[i].AddShield(this);
            shielded = next;
            // When the fairing is open the new list is empty, so every part shielded before has
            // just been released.
            status = closed ? shielded.Count + " part(s) shielded" : "Open";
        }

        public void OnDestroy()
        {
            // Removes this shield from every part still held when the module is destroyed.
            for (int i = 0; i < shielded.Count; i++)
                if (shielded[i] != null) shielded[i].RemoveShield(this);
            shielded.Clear();
        }
    }

    // a limited-relight engine on a visible count. Each new ignition uses one up; once none
    // are left, a fresh ignition is shut down again and restarts are disallowed
    public class ModuleRFAIgnitions : PartModule
    {
        [KSPField]
        public int ignitions;       // 0 means unlimited

        /// <summary>
        /// The count is persistent, so ignitions used carry over a save and reload.
        /// </summary>
        [KSPField(isPersistant = true)]
        public int ignitionsUsed;

        [KSPField(guiActive = true, guiActiveEditor = true, guiName = "Ignitions left")]
        public string ignitionsLeft = "";

        private ModuleEngines eng;
        private bool wasIgnited;

        public override void OnStart(StartState state)
        {
            eng = part.FindModuleImplementing<ModuleEngines>();
            // an engine already lit when first found is not counted as a new ignition
            wasIgnited = eng != null && eng.EngineIgnited;
            UpdateGui();
        }

        private void UpdateGui()
        {
            // For example, 3 allowed and 1 used shows "2"; an overspent count shows 0.
            ignitionsLeft = ignitions <= 0 ? "Unlimited" : Math.Max(0, ignitions - ignitionsUsed).ToString();
        }

        public void FixedUpdate()
        {
            if (!HighLogic.LoadedSceneIsFlight || eng == null) return;
            bool ignited = eng.EngineIgnited;
            // Only the change from unlit to lit counts, so an engine that stays lit uses one
            // ignition.
            if (ignited && !wasIgnited)
            {
                // With 2 allowed, the first two lightings raise the count to 2 and the third is
                // shut down.
                if (ignitions > 0 && ignitionsUsed >= ignitions)
                {
                    // out of ignitions: pull the engine back to cutoff
                    eng.Shutdown();
                    // Keeps the engine marked as unlit, so another lighting attempt is caught
                    // again as new.
                    ignited = false;
                    ScreenMessages.PostScreenMessage(part.partInfo.title + ": no ignitions left", 3f, ScreenMessageStyle.UPPER_LEFT);
                }
                else
                    ignitionsUsed++;
            }
            wasIgnited = ignited;
            // Restart is blocked as soon as the last allowed ignition is used, while that burn is
            // still running.
            if (ignitions > 0 && ignitionsUsed >= ignitions) eng.allowRestart = false;
            UpdateGui();
        }
    }
}
