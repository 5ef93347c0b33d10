// Stand-in for the spaceflight game's API that loads the plug-in: only the members that the
// plug-in calls, plus what the host needs to build parts and step them (Part.Attach, UnityLoop).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

[AttributeUsage(AttributeTargets.Field)]
public class KSPField : Attribute
{
    public bool guiActive, guiActiveEditor, isPersistant;
    public string guiName, guiFormat;
}

[AttributeUsage(AttributeTargets.Method)]
public class KSPEvent : Attribute
{
    public bool guiActive;
    public string guiName;
}

[AttributeUsage(AttributeTargets.Method)]
public class KSPAction : Attribute
{
    public string guiName;
    public KSPAction(string guiName) { this.guiName = guiName; }
}

public class KSPActionParam
{
}

public enum StartState { None, Flying }

public enum ScreenMessageStyle { UPPER_LEFT }

public static class ScreenMessages
{
    public static void PostScreenMessage(string message, float duration, ScreenMessageStyle style)
    {
        Console.WriteLine("[screen] " + message);
    }
}

public static class HighLogic
{
    public static bool LoadedSceneIsFlight;
}

public static class TimeWarp
{
    public static float fixedDeltaTime = 0.02f;
}

public static class AssemblyLoader
{
    public class LoadedAssembly
    {
        public string name;
        public Assembly assembly;
    }

    // filled by whoever plays the game's loader
    public static List<LoadedAssembly> loadedAssemblies = new List<LoadedAssembly>();
}

public interface IAirstreamShield
{
    bool ClosedAndLocked();
    Vessel GetVessel();
    Part GetPart();
}

// a [KSPEvent] method of a module, as the player's menu shows it
public class BaseEvent
{
    public bool active = true;
    private readonly Action action;

    public BaseEvent(Action action) { this.action = action; }

    public void Invoke() { action(); }
}

public class PartModule : MonoBehaviour
{
    public Part part;
    public bool stagingEnabled = true;
    public Dictionary<string, BaseEvent> Events = new Dictionary<string, BaseEvent>();

    public Vessel vessel { get { return part != null ? part.vessel : null; } }

    public PartModule()
    {
        foreach (MethodInfo m in GetType().GetMethods())
            if (m.IsDefined(typeof(KSPEvent), true))
                Events[m.Name] = new BaseEvent((Action)Delegate.CreateDelegate(typeof(Action), this, m));
    }

    public virtual void OnStart(StartState state) { }
    public virtual void OnActive() { }
    public virtual bool IsStageable() { return false; }
    public virtual bool StagingToggleEnabledEditor() { return false; }
    public virtual bool StagingToggleEnabledFlight() { return false; }
    public virtual string GetStagingEnableText() { return ""; }
    public virtual string GetStagingDisableText() { return ""; }
    public virtual string GetInfo() { return ""; }
}

public class ModuleEngines : PartModule
{
    public bool EngineIgnited, flameout;
    public bool isOperational = true, allowRestart = true;
    public float currentThrottle;

    public void Shutdown()
    {
        EngineIgnited = false;
        currentThrottle = 0f;
    }
}

public class AttachNode
{
    public string id;
    public Part attachedPart;
}

public class AvailablePart
{
    public string title;
}

public class FXGroup
{
    public string name;
    public int bursts;                                // how often Burst() was called

    public void Burst() { bursts++; }
}

public class Vessel
{
    public List<Part> parts = new List<Part>();
}

public class Part : MonoBehaviour
{
    public Part parent;
    public Vessel vessel;
    public AvailablePart partInfo = new AvailablePart();
    public List<AttachNode> attachNodes = new List<AttachNode>();
    public List<PartModule> Modules = new List<PartModule>();
    public List<FXGroup> fxGroups = new List<FXGroup>();
    public List<IAirstreamShield> shields = new List<IAirstreamShield>();
    public Rigidbody Rigidbody;

    // a part of its own vessel, at a world position
    public Part(string title, float x = 0f, float y = 0f, float z = 0f)
    {
        partInfo.title = title;
        transform.position = new Vector3(x, y, z);
        Rigidbody = new Rigidbody(transform);
        vessel = new Vessel();
        vessel.parts.Add(this);
    }

    public T AddModule<T>(T m) where T : PartModule
    {
        m.part = this;
        Modules.Add(m);
        return m;
    }

    // joins child, with its own children, to this part's vessel on a new node
    public Part Attach(Part child, string nodeId)
    {
        attachNodes.Add(new AttachNode { id = nodeId, attachedPart = child });
        child.parent = this;
        child.Move(vessel);
        return child;
    }

    public T FindModuleImplementing<T>() where T : class { return Modules.OfType<T>().FirstOrDefault(); }

    public AttachNode FindAttachNode(string id) { return attachNodes.FirstOrDefault(n => n.id == id); }

    public FXGroup findFxGroup(string name) { return fxGroups.FirstOrDefault(f => f.name == name); }

    public void AddShield(IAirstreamShield shield) { shields.Add(shield); }

    public void RemoveShield(IAirstreamShield shield) { shields.Remove(shield); }

    // leaves the parent, whose node is emptied, and moves with its own children onto a new vessel
    public void decouple(float breakForce)
    {
        if (parent == null) return;
        foreach (AttachNode n in parent.attachNodes)
            if (n.attachedPart == this) n.attachedPart = null;
        parent = null;
        Move(new Vessel());
    }

    private void Move(Vessel to)
    {
        vessel.parts.Remove(this);
        vessel = to;
        to.parts.Add(this);
        foreach (AttachNode n in attachNodes)
            if (n.attachedPart != null && n.attachedPart.parent == this) n.attachedPart.Move(to);
    }
}

// the engine's fixed step: FixedUpdate on every module of the given parts, found by reflection
// as the engine finds it, then the coroutines that wait for a fixed update
public static class UnityLoop
{
    public static void FixedStep(params Part[] parts)
    {
        List<PartModule> modules = parts.SelectMany(p => p.Modules).ToList();
        foreach (PartModule m in modules)
        {
            MethodInfo fixedUpdate = m.GetType().GetMethod("FixedUpdate", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (fixedUpdate != null) fixedUpdate.Invoke(m, null);
        }
        foreach (PartModule m in modules)
        {
            List<IEnumerator> resumed = m.waiting;
            m.waiting = new List<IEnumerator>();
            foreach (IEnumerator routine in resumed)
                if (routine.MoveNext()) m.waiting.Add(routine);
        }
    }
}
