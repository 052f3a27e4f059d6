// Stand-in for KSP's part model (Part, PartModule, AvailablePart, BaseEvent/BaseField and the
// KSPField/KSPEvent/KSPModule/KSPAddon attributes), for the members the plug-in and the example
// host call. PartModule builds its Events and Fields from the attributes and its Load/Save read
// and write the isPersistant fields before calling OnLoad/OnSave, as KSP does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

public delegate void Callback();

[AttributeUsage(AttributeTargets.Class)]
public sealed class KSPAddon : Attribute
{
    public enum Startup
    {
        EveryScene = -1,
        EditorAny = 6,
        Flight = 7,
        FlightAndEditor = 10
    }

    public Startup startup;
    public bool once;

    public KSPAddon(Startup startup, bool once)
    {
        this.startup = startup;
        this.once = once;
    }
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class KSPModule : Attribute
{
    public string displayName;

    public KSPModule(string displayName)
    {
        this.displayName = displayName;
    }
}

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public sealed class KSPField : Attribute
{
    public bool isPersistant;
    public bool guiActive;
    public bool guiActiveEditor = true;
    public string guiName = string.Empty;
}

[AttributeUsage(AttributeTargets.Method)]
public sealed class KSPEvent : Attribute
{
    public bool active = true;
    public bool guiActive;
    public bool guiActiveEditor;
    public string guiName = string.Empty;
}

[Flags]
public enum UI_Scene
{
    None = 0,
    All = 3
}

[AttributeUsage(AttributeTargets.Field)]
public abstract class UI_Control : Attribute
{
    public UI_Scene scene = UI_Scene.All;
    public UI_Scene affectSymCounterparts = UI_Scene.All;
}

public sealed class UI_FloatRange : UI_Control
{
    public float minValue;
    public float maxValue = 1f;
    public float stepIncrement = 0.1f;
}

public sealed class BaseEvent
{
    private readonly MethodInfo method;
    private readonly object host;

    internal BaseEvent(object host, MethodInfo method, KSPEvent attribute)
    {
        this.host = host;
        this.method = method;
        name = method.Name;
        guiName = string.IsNullOrEmpty(attribute.guiName) ? method.Name : attribute.guiName;
        active = attribute.active;
        guiActive = attribute.guiActive;
        guiActiveEditor = attribute.guiActiveEditor;
    }

    public string name { get; private set; }
    public string guiName { get; set; }
    public bool active { get; set; }
    public bool guiActive { get; set; }
    public bool guiActiveEditor { get; set; }

    public void Invoke()
    {
        try
        {
            method.Invoke(host, null);
        }
        catch (TargetInvocationException ex)
        {
            UnityEngine.Debug.LogException(ex.InnerException ?? ex);
        }
    }
}

public sealed class BaseEventList : IEnumerable<BaseEvent>
{
    private readonly List<BaseEvent> events = new List<BaseEvent>();

    internal BaseEventList(object host)
    {
        foreach (MethodInfo m in host.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            var attribute = (KSPEvent)Attribute.GetCustomAttribute(m, typeof(KSPEvent));
            if (attribute != null) events.Add(new BaseEvent(host, m, attribute));
        }
    }

    public BaseEvent this[string name]
    {
        get { return events.Find(e => e.name == name); }
    }

    public IEnumerator<BaseEvent> GetEnumerator() { return events.GetEnumerator(); }
    IEnumerator IEnumerable.GetEnumerator() { return events.GetEnumerator(); }
}

public sealed class BaseField
{
    private readonly FieldInfo field;

    internal BaseField(object host, FieldInfo field, KSPField attribute)
    {
        this.host = host;
        this.field = field;
        name = field.Name;
        guiName = attribute.guiName;
        guiActive = attribute.guiActive;
        guiActiveEditor = attribute.guiActiveEditor;
        isPersistant = attribute.isPersistant;
        uiControlEditor = (UI_Control)Attribute.GetCustomAttribute(field, typeof(UI_Control));
        // Both scenes share the one UI_Control found, whatever its scene value says; in KSP the
        // control's scene flags decide in which scene it applies.
        uiControlFlight = uiControlEditor;
    }

    public object host { get; private set; }
    public string name { get; private set; }
    public string guiName { get; set; }
    public bool guiActive { get; set; }
    public bool guiActiveEditor { get; set; }
    public bool isPersistant { get; private set; }
    public UI_Control uiControlEditor { get; private set; }
    public UI_Control uiControlFlight { get; private set; }

    /// <summary>Reads the field; set converts text (invariant culture) to the field's type.</summary>
    public object value
    {
        get { return field.GetValue(host); }
        set { field.SetValue(host, Convert(value, field.FieldType)); }
    }

    internal static object Convert(object value, Type type)
    {
        string text = value as string;
        if (text == null || type == typeof(string)) return value;
        if (type == typeof(bool)) return bool.Parse(text.Trim());
        if (type.IsEnum) return Enum.Parse(type, text.Trim(), true);
        return System.Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture);
    }

    internal static string Format(object value)
    {
        return System.Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}

public sealed class BaseFieldList : IEnumerable<BaseField>
{
    private readonly List<BaseField> fields = new List<BaseField>();

    internal BaseFieldList(object host)
    {
        foreach (FieldInfo f in host.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            var attribute = (KSPField)Attribute.GetCustomAttribute(f, typeof(KSPField));
            if (attribute != null) fields.Add(new BaseField(host, f, attribute));
        }
    }

    public BaseField this[string name]
    {
        get { return fields.Find(f => f.name == name); }
    }

    /// <summary>Writes every persistent field into the node.</summary>
    public void Save(ConfigNode node)
    {
        foreach (BaseField f in fields)
        {
            if (f.isPersistant) node.SetValue(f.name, BaseField.Format(f.value), true);
        }
    }

    /// <summary>Reads every persistent field present in the node; unreadable text leaves the field.</summary>
    public void Load(ConfigNode node)
    {
        foreach (BaseField f in fields)
        {
            string text = f.isPersistant ? node.GetValue(f.name) : null;
            if (text == null) continue;
            try
            {
                f.value = text;
            }
            catch (FormatException)
            {
            }
        }
    }

    public IEnumerator<BaseField> GetEnumerator() { return fields.GetEnumerator(); }
    IEnumerator IEnumerable.GetEnumerator() { return fields.GetEnumerator(); }
}

public class PartModule : MonoBehaviour
{
    public enum StartState
    {
        Editor = 1,
        Landed = 4
    }

    private BaseEventList events;
    private BaseFieldList fields;

    public Part part { get; set; }

    /// <summary>The config name; for a module made by its class, the class name.</summary>
    public string moduleName { get; set; }

    public BaseEventList Events { get { return events ?? (events = new BaseEventList(this)); } }
    public BaseFieldList Fields { get { return fields ?? (fields = new BaseFieldList(this)); } }

    public void Load(ConfigNode node)
    {
        Fields.Load(node);
        OnLoad(node);
    }

    public void Save(ConfigNode node)
    {
        node.SetValue("name", moduleName ?? GetType().Name, true);
        Fields.Save(node);
        OnSave(node);
    }

    public virtual void OnLoad(ConfigNode node) { }
    public virtual void OnSave(ConfigNode node) { }
    public virtual void OnStart(StartState state) { }
}

public sealed class AvailablePart
{
    public string name;
    public string title;
    public ConfigNode partConfig;
}

public sealed class PartModuleList : IEnumerable<PartModule>
{
    private readonly List<PartModule> modules = new List<PartModule>();

    public int Count { get { return modules.Count; } }
    public PartModule this[int index] { get { return modules[index]; } }

    public void Add(PartModule module) { modules.Add(module); }
    public IEnumerator<PartModule> GetEnumerator() { return modules.GetEnumerator(); }
    IEnumerator IEnumerable.GetEnumerator() { return modules.GetEnumerator(); }
}

public class Part : MonoBehaviour
{
    public string partName = "Part";
    public AvailablePart partInfo;
    public Vessel vessel;
    public Part parent;
    public List<Part> children = new List<Part>();
    public List<Part> symmetryCounterparts = new List<Part>();
    public PartModuleList Modules = new PartModuleList();
    /// <summary>The renderers that light up when the part is highlighted.</summary>
    public List<Renderer> HighlightRenderer;
    public bool RecurseHighlight { get; private set; }
    public bool HighlightActive { get; private set; }

    public void SetHighlight(bool active, bool recursive)
    {
        // Only records the two flags; nothing on the part's renderers changes, unlike KSP, where
        // turning the highlight on lights the part up.
        HighlightActive = active;
        RecurseHighlight = recursive;
    }

    /// <summary>KSP drops its cached renderer list; the next highlight collects it again.</summary>
    public void ResetModelRenderersCache()
    {
        // This stub rebuilds the list at once, taking renderers of inactive children too, instead
        // of leaving it to be collected at the next highlight.
        HighlightRenderer = new List<Renderer>(GetComponentsInChildren<Renderer>(true));
    }
}
