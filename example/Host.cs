// Example host: plays KSP's part for the plug-in on the stand-in in stubs/. It loads the part
// configs (applying @PART[...] patches), the plug-in's KSPAddon and PartModule types, builds a
// craft, runs frames and carries out typed commands. It is no part of the plug-in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using KSP.UI;
using KSP.UI.Screens;
using UnityEngine;

namespace CamoNetExample
{
    /// <summary>
    /// Keeps part configs, plug-in module types and addon types for its whole life, loaded once by
    /// the constructor, while Parts, PartIds, Addon, SceneCamera and sceneObjects describe only the
    /// current scene and are replaced by each LoadScene.
    /// </summary>
    public sealed class KspHost
    {
        /// <summary>
        /// Every number is parsed and formatted with this culture, so decimals always use '.'
        /// whatever the machine's locale, and craft files written by SaveCraft read back through
        /// ParseFloats.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private readonly Dictionary<string, ConfigNode> partConfigs = new Dictionary<string, ConfigNode>();
        /// <summary>
        /// Keyed by the simple type name, which is what MODULE name values in configs and crafts
        /// are matched against; two types sharing a name leave only the last one read.
        /// </summary>
        private readonly Dictionary<string, Type> moduleTypes = new Dictionary<string, Type>();
        private readonly List<Type> addonTypes = new List<Type>();
        /// <summary>
        /// Root objects owned by the current scene, destroyed at the next LoadScene; child parts
        /// are not listed since they hang under a root part.
        /// </summary>
        private readonly List<GameObject> sceneObjects = new List<GameObject>();
        private readonly TextWriter output;

        public KspHost(string repoRoot, TextWriter output)
        {
            this.output = output;
            RepoRoot = repoRoot;
            // Folder order matters: files of the second folder are read later, so a PART there
            // replaces one of the same name from stubs/GameData.
            var gameData = new List<string> { Path.Combine(repoRoot, "stubs", "GameData"), Path.Combine(repoRoot, "GameData") };
            LoadPartConfigs(gameData);
            // The database instance is created before any textures are loaded into it.
            GameDatabase.Instance = new GameDatabase();
            foreach (string folder in gameData) GameDatabase.Instance.LoadTextures(folder);
            LoadPlugin(Assembly.Load("KSPCamoNet"));
            HighLogic.Skin = new GUISkin();
            // The UI singletons are built once here, not per scene, so they outlive every
            // LoadScene.
            CreateUi();
        }

        public string RepoRoot { get; private set; }
        public List<Part> Parts { get; private set; } = new List<Part>();
        public Dictionary<Part, string> PartIds { get; private set; } = new Dictionary<Part, string>();
        public MonoBehaviour Addon { get; private set; }
        public Camera SceneCamera { get; private set; }

        /// <summary>Finds the repository root (the folder holding stubs/GameData) from a start folder upwards.</summary>
        public static string FindRepoRoot(string start)
        {
            // Walks from the start folder through each parent until Parent is null at the
            // file-system root.
            for (DirectoryInfo d = new DirectoryInfo(start); d != null; d = d.Parent)
            {
                if (Directory.Exists(Path.Combine(d.FullName, "stubs", "GameData"))) return d.FullName;
            }
            throw new DirectoryNotFoundException("No stubs/GameData above " + start);
        }

        // ---------- loading ----------

        private void LoadPartConfigs(List<string> folders)
        {
            // Patches are collected first and applied only after every file is read, so a patch
            // also reaches PARTs defined in files read after it.
            var patches = new List<ConfigNode>();
            foreach (string folder in folders.Where(Directory.Exists))
            {
                // Ordinal sorting fixes the read order on any system, which decides which
                // duplicate PART wins and the order in which patches add nodes.
                foreach (string file in Directory.GetFiles(folder, "*.cfg", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                {
                    foreach (ConfigNode node in ConfigNode.Load(file).nodes)
                    {
                        if (node.name == "PART") partConfigs[node.GetValue("name")] = node;
                        else if (node.name.StartsWith("@PART[", StringComparison.Ordinal)) patches.Add(node);
                    }
                }
            }
            // A patch adds its child nodes to every PART whose name matches its pattern.
            foreach (ConfigNode patch in patches)
            {
                // Skips the six characters of "@PART[" and stops at the first ']';
                // "@PART[tank*]:FINAL" gives "tank*", and anything after the bracket is ignored.
                string pattern = patch.name.Substring(6, patch.name.IndexOf(']') - 6);
                // Escaping turns the name into a literal, then the escaped * and ? are turned back
                // into wildcards; "tank*" becomes "^tank.*$", anchored so the whole name must
                // match.
                string regex = "^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
                foreach (ConfigNode part in partConfigs.Values)
                {
                    if (!System.Text.RegularExpressions.Regex.IsMatch(part.GetValue("name"), regex)) continue;
                    // Only child nodes are copied, each PART receiving its own copy; values
                    // written directly on the patch node are not applied.
                    foreach (ConfigNode child in patch.nodes) part.AddNode(child.CreateCopy());
                }
            }
        }

        private void LoadPlugin(Assembly plugin)
        {
            foreach (Type type in plugin.GetTypes())
            {
                // Abstract modules are left out because AddModule instantiates whatever type it
                // finds here.
                if (typeof(PartModule).IsAssignableFrom(type) && !type.IsAbstract) moduleTypes[type.Name] = type;
                // Inherited attributes are not looked at, so only types carrying KSPAddon
                // themselves become addons.
                if (type.GetCustomAttributes(typeof(KSPAddon), false).Length > 0) addonTypes.Add(type);
            }
            Say("plug-in " + plugin.GetName().Name + ": addons=" + string.Join(",", addonTypes.Select(t => t.Name)) + ", modules=" + string.Join(",", moduleTypes.Keys));
        }

        /// <summary>KSP's toolbar, main canvas and PAW controller with its colour-picker prefab.</summary>
        private void CreateUi()
        {
            var launcher = new GameObject("ApplicationLauncher");
            // ClickToolbar later reads its buttons through this Instance.
            ApplicationLauncher.Instance = launcher.AddComponent<ApplicationLauncher>();
            var ui = new GameObject("UIMaster");
            UIMasterController.Instance = ui.AddComponent<UIMasterController>();
            var canvas = new GameObject("MainCanvas", typeof(RectTransform));
            // The main canvas is a child of the UIMaster object, so both share one hierarchy.
            UIMasterController.Instance.mainCanvas = canvas.AddComponent<Canvas>();
            canvas.transform.SetParent(ui.transform, false);
            var controller = new GameObject("UIPartActionController");
            UIPartActionController.Instance = controller.AddComponent<UIPartActionController>();
            // Runs after the controller's Instance is set, since the prefab is added to that
            // controller's list.
            AddColorPickerPrefab();
        }

        /// <summary>KSP's PAW colour-picker prefab: an inactive item row with its select window and picker.</summary>
        public void AddColorPickerPrefab()
        {
            var prefab = new GameObject("UIPartActionColorPicker", typeof(RectTransform));
            // The prefab object stays inactive; its item, window and picker exist only as a
            // template within the controller's list.
            prefab.SetActive(false);
            UIPartActionColorPicker item = prefab.AddComponent<UIPartActionColorPicker>();
            var window = new GameObject("ColorSelectWindow", typeof(RectTransform));
            window.transform.SetParent(prefab.transform, false);
            item.colorSelectWindow = window;
            item.colorPicker = window.AddComponent<ColorPicker>();
            // Reads the controller's private fieldPrefabs list by reflection; each call adds one
            // more picker item to it.
            var prefabs = (List<UIPartActionItem>)typeof(UIPartActionController).GetField("fieldPrefabs", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(UIPartActionController.Instance);
            prefabs.Add(item);
        }

        // ---------- scenes ----------

        /// <summary>Loads a scene (EDITOR or FLIGHT) with the craft, as KSP's scene change does.</summary>
        public void LoadScene(GameScenes scene, string craftPath)
        {
            // The load request fires before teardown, so listeners from the previous scene still
            // see their objects when it arrives.
            GameEvents.onGameSceneLoadRequested.Fire(scene);
            // Object.Destroy defers removal, so FlushDestroys is called right after to have the
            // old scene's objects gone before the new craft is built.
            foreach (GameObject go in sceneObjects) UnityEngine.Object.Destroy(go);
            sceneObjects.Clear();
            FrameDriver.FlushDestroys();
            // New collections rather than Clear, so a caller still holding the old list or
            // dictionary keeps the old scene's contents.
            Parts = new List<Part>();
            PartIds = new Dictionary<Part, string>();
            HighLogic.LoadedScene = scene;
            // All three scene singletons are reset, and only the one matching the new scene is set
            // again below.
            EditorLogic.fetch = null;
            FlightGlobals.ActiveVessel = null;
            FlightCamera.fetch = null;

            // A null load becomes FileNotFoundException, an IOException, which Execute reports as
            // an error line instead of failing.
            BuildCraft(ConfigNode.Load(craftPath) ?? throw new FileNotFoundException(craftPath));
            if (scene == GameScenes.EDITOR)
            {
                var editor = NewSceneObject("EditorLogic");
                EditorLogic.fetch = editor.AddComponent<EditorLogic>();
                EditorLogic.fetch.ship = new ShipConstruct { parts = new List<Part>(Parts) };
            }
            else
            {
                var vesselObject = NewSceneObject("Vessel");
                Vessel vessel = vesselObject.AddComponent<Vessel>();
                vessel.parts = new List<Part>(Parts);
                // The root is simply the first PART in the craft file; an empty craft gets no
                // root.
                vessel.rootPart = Parts.Count > 0 ? Parts[0] : null;
                foreach (Part p in Parts) p.vessel = vessel;
                FlightGlobals.ActiveVessel = vessel;
            }
            // The camera is placed after BuildCraft, because its framing depends on the parts'
            // final positions.
            PlaceCamera(scene);
            // Flight is always started as Landed; no other flight state is used.
            var state = scene == GameScenes.EDITOR ? PartModule.StartState.Editor : PartModule.StartState.Landed;
            foreach (Part p in Parts)
            {
                // Modules start after the editor or vessel and the camera exist, and before any
                // addon is created.
                foreach (PartModule m in p.Modules) m.OnStart(state);
            }
            foreach (Type type in addonTypes)
            {
                // Index 0 is always present, since addonTypes holds only types that carry the
                // attribute.
                var attribute = (KSPAddon)type.GetCustomAttributes(typeof(KSPAddon), false)[0];
                if (!StartsIn(attribute.startup, scene)) continue;
                // When several addons start in one scene, Addon keeps the last one created.
                Addon = (MonoBehaviour)NewSceneObject(type.Name).AddComponent(type);
            }
            // Ready is set and the event fired after the addons exist, so any handler they
            // registered on creation receives it.
            ApplicationLauncher.Ready = true;
            GameEvents.onGUIApplicationLauncherReady.Fire();
            Say("scene " + scene + " loaded: " + Parts.Count + " part(s) from " + Path.GetFileName(craftPath));
        }

        private static bool StartsIn(KSPAddon.Startup startup, GameScenes scene)
        {
            // Only these four startup values are mapped; any other never starts an addon in either
            // scene.
            switch (startup)
            {
                case KSPAddon.Startup.FlightAndEditor: return scene == GameScenes.EDITOR || scene == GameScenes.FLIGHT;
                case KSPAddon.Startup.EditorAny: return scene == GameScenes.EDITOR;
                case KSPAddon.Startup.Flight: return scene == GameScenes.FLIGHT;
                case KSPAddon.Startup.EveryScene: return true;
                default: return false;
            }
        }

        private GameObject NewSceneObject(string name)
        {
            // Every object made here is destroyed at the next scene load.
            var go = new GameObject(name);
            sceneObjects.Add(go);
            return go;
        }

        private void PlaceCamera(GameScenes scene)
        {
            var go = NewSceneObject("Main Camera");
            go.tag = "MainCamera";
            SceneCamera = go.AddComponent<Camera>();
            Camera.main = SceneCamera;
            // Bounds start from the first part instead of an empty default, which would pull the
            // world origin into the box.
            Bounds bounds = Parts.Count > 0 ? PartBounds(Parts[0]) : new Bounds(Vector3.zero, Vector3.zero);
            foreach (Part p in Parts) bounds.Encapsulate(PartBounds(p));
            // The radius is at least 1, so an empty or tiny craft still gets a finite camera
            // distance.
            float radius = Mathf.Max(1f, bounds.extents.magnitude);
            // Solves tan(fov/2) = (1.2 r) / d for d; with a 60 degree field of view and radius 2,
            // d = 2.4 / 0.577, about 4.16.
            float distance = radius * 1.2f / Mathf.Tan(SceneCamera.fieldOfView * 0.5f * Mathf.Deg2Rad);
            // The camera stands on the −Z side of the centre, and identity rotation makes it look
            // along +Z at the craft.
            go.transform.position = bounds.center - Vector3.forward * distance;
            go.transform.rotation = Quaternion.identity;
            if (scene == GameScenes.FLIGHT)
            {
                FlightCamera.fetch = go.AddComponent<FlightCamera>();
                FlightCamera.fetch.mainCamera = SceneCamera;
            }
        }

        // ---------- craft ----------

        private void BuildCraft(ConfigNode craft)
        {
            // Builds in four passes over the PART nodes: create parts, link them, place them, then
            // add modules.
            var byId = new Dictionary<string, Part>();
            var nodes = craft.GetNodes("PART");
            foreach (ConfigNode node in nodes)
            {
                string id = node.GetValue("part");
                // Drops the suffix after the last '_', so "fuelTank_4294" looks up "fuelTank";
                // with no '_' or one only at index 0 the whole id is the name.
                string name = id.Substring(0, id.LastIndexOf('_') > 0 ? id.LastIndexOf('_') : id.Length);
                ConfigNode config;
                if (!partConfigs.TryGetValue(name, out config)) throw new InvalidDataException("Unknown part '" + name + "' in craft.");
                Part part = BuildPart(config);
                byId[id] = part;
                PartIds[part] = id;
                Parts.Add(part);
            }
            foreach (ConfigNode node in nodes)
            {
                // Linking waits for the first pass because a link may name a part that appears
                // later in the file.
                Part part = byId[node.GetValue("part")];
                foreach (string child in node.GetValues("link"))
                {
                    // worldPositionStays false keeps the local transform; world positions are set
                    // in the next pass.
                    byId[child].transform.SetParent(part.transform, false);
                    byId[child].parent = part;
                    part.children.Add(byId[child]);
                }
                // Symmetry is stored one-way, exactly as each node lists it; counterparts are not
                // linked back.
                foreach (string other in node.GetValues("sym")) part.symmetryCounterparts.Add(byId[other]);
            }
            // Positions and rotations are craft space, so they are set once the hierarchy stands.
            foreach (ConfigNode node in nodes)
            {
                Part part = byId[node.GetValue("part")];
                // Missing pos means the origin and missing rot the identity quaternion; both are
                // world values.
                part.transform.position = ParseVector(node.GetValue("pos") ?? "0,0,0");
                float[] q = ParseFloats(node.GetValue("rot") ?? "0,0,0,1");
                part.transform.rotation = new Quaternion(q[0], q[1], q[2], q[3]);
                // Only parts without a parent are registered for teardown, since linked parts sit
                // beneath them.
                if (part.parent == null) sceneObjects.Add(part.gameObject);
            }
            foreach (ConfigNode node in nodes)
            {
                Part part = byId[node.GetValue("part")];
                ConfigNode config = partConfigs[part.partInfo.name];
                // Saved MODULE nodes are matched to config modules by name; each match is removed,
                // so two modules of the same name pair up in order, and a saved node fully
                // replaces the config node.
                var saved = new List<ConfigNode>(node.GetNodes("MODULE"));
                foreach (ConfigNode moduleConfig in config.GetNodes("MODULE"))
                {
                    string moduleName = moduleConfig.GetValue("name");
                    ConfigNode state = saved.FirstOrDefault(n => n.GetValue("name") == moduleName);
                    if (state != null) saved.Remove(state);
                    AddModule(part, moduleName).Load(state ?? moduleConfig);
                }
                // Saved modules with no counterpart in the part config are still added, after the
                // configured ones.
                foreach (ConfigNode extra in saved) AddModule(part, extra.GetValue("name")).Load(extra);
                // Collected after modules load and including inactive renderers, so renderers made
                // by modules and those of linked child parts are in the list.
                part.HighlightRenderer = new List<Renderer>(part.GetComponentsInChildren<Renderer>(true));
            }
        }

        private PartModule AddModule(Part part, string moduleName)
        {
            Type type;
            // A null name becomes the empty string for the lookup; unknown names fall back to the
            // base PartModule, so the craft still loads.
            if (!moduleTypes.TryGetValue(moduleName ?? string.Empty, out type)) type = typeof(PartModule);
            var module = (PartModule)part.gameObject.AddComponent(type);
            module.part = part;
            module.moduleName = moduleName;
            part.Modules.Add(module);
            return module;
        }

        /// <summary>
        /// Each MODEL node becomes one mesh object under the part's "model" child, and the pieces
        /// built here are all that PartBounds measures.
        /// </summary>
        private Part BuildPart(ConfigNode config)
        {
            string name = config.GetValue("name");
            var go = new GameObject(name);
            Part part = go.AddComponent<Part>();
            part.partName = name;
            part.partInfo = new AvailablePart { name = name, title = config.GetValue("title") ?? name, partConfig = config };
            var model = new GameObject("model");
            model.transform.SetParent(go.transform, false);
            var built = new Dictionary<string, Transform>();
            foreach (ConfigNode m in config.GetNodes("MODEL"))
            {
                var piece = new GameObject(m.GetValue("name") ?? "mesh");
                Transform parent;
                // A parent can only be a piece built earlier in this part; an unknown or later
                // name puts the piece directly under "model".
                piece.transform.SetParent(built.TryGetValue(m.GetValue("parent") ?? string.Empty, out parent) ? parent : model.transform, false);
                piece.transform.localPosition = ParseVector(m.GetValue("position") ?? "0,0,0");
                piece.transform.localRotation = Quaternion.Euler(ParseVector(m.GetValue("rotation") ?? "0,0,0"));
                Vector3 size = ParseVector(m.GetValue("size") ?? "1,1,1");
                // Any shape other than "cylinder" gives a box; cylinders always use 24 segments.
                Mesh mesh = m.GetValue("shape") == "cylinder" ? Primitives.Cylinder(size, 24) : Primitives.Box(size);
                mesh.name = piece.name + "Mesh";
                // UploadMeshData(true) makes the mesh data no longer readable from scripts after
                // upload.
                if (m.GetValue("readable") == "false") mesh.UploadMeshData(true);
                piece.AddComponent<MeshFilter>().sharedMesh = mesh;
                var material = new Material(Shader.Find(m.GetValue("shader") ?? "KSP/Diffuse")) { name = piece.name + "Material" };
                piece.AddComponent<MeshRenderer>().sharedMaterial = material;
                // Stored by name after building, so later MODEL nodes can use it as parent; a
                // repeated name replaces the earlier entry.
                built[piece.name] = piece.transform;
            }
            return part;
        }

        private static float[] ParseFloats(string text)
        {
            // Values are split on commas and trimmed, so "1, 2, 3" parses; bad text throws
            // FormatException, which Execute reports.
            return text.Split(',').Select(s => float.Parse(s.Trim(), Inv)).ToArray();
        }

        private static Vector3 ParseVector(string text)
        {
            float[] f = ParseFloats(text);
            // Fewer than three values throw IndexOutOfRangeException; extra values are ignored.
            return new Vector3(f[0], f[1], f[2]);
        }

        // ---------- frames and commands ----------

        public void Frames(int count)
        {
            // A count of zero or less runs no frame.
            for (int i = 0; i < count; i++) FrameDriver.Step();
        }

        private void Say(string line)
        {
            output.WriteLine("[host] " + line);
        }

        public Part FindPart(string key)
        {
            // An exact id wins first; otherwise the key must match exactly one part by name or id
            // prefix, so with "tank_1" and "tank_2" the key "tank" is rejected.
            Part found = Parts.FirstOrDefault(p => PartIds[p] == key);
            if (found != null) return found;
            List<Part> byName = Parts.Where(p => p.partInfo.name == key || PartIds[p].StartsWith(key, StringComparison.Ordinal)).ToList();
            if (byName.Count == 1) return byName[0];
            throw new ArgumentException("no single part '" + key + "'; see 'parts'");
        }

        /// <summary>Runs one command line of the table in README.md and prints what it shows.</summary>
        public void Execute(string line)
        {
            // Only spaces separate words; a tab stays inside a word.
            string[] words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines whose first word begins with '#' do nothing.
            if (words.Length == 0 || words[0].StartsWith("#", StringComparison.Ordinal)) return;
            // rest is everything after the command word with inner spacing kept, for paths and
            // captions containing spaces.
            string rest = line.Trim().Substring(words[0].Length).Trim();
            try
            {
                switch (words[0])
                {
                    case "editor": LoadScene(GameScenes.EDITOR, Path.GetFullPath(rest)); break;
                    case "flight": LoadScene(GameScenes.FLIGHT, Path.GetFullPath(rest)); break;
                    case "frames": Frames(int.Parse(words[1], Inv)); break;
                    // Seconds become whole frames rounded up; the small subtraction stops float
                    // error, such as 3.0000002 steps, from adding a fourth frame.
                    case "wait": Frames(Mathf.CeilToInt(float.Parse(words[1], Inv) / FrameDriver.StepSeconds - 0.001f)); break;
                    case "parts": PrintParts(); break;
                    case "toolbar": ClickToolbar(); break;
                    case "panel": PrintPanel(); break;
                    // One frame is stepped before printing, so the outcome reflects the GUI's
                    // reaction to the click.
                    case "click": GUIRecorder.Click(rest); FrameDriver.Step(); Say("click '" + rest + "': " + GUIRecorder.LastOutcome); break;
                    // The caption is everything before the last word and the value is that last
                    // word.
                    case "set": GUIRecorder.Set(LastWordBefore(rest), words[words.Length - 1]); FrameDriver.Step(); Say("set '" + LastWordBefore(rest) + "': " + GUIRecorder.LastOutcome); break;
                    case "type": TypeText(rest); break;
                    case "paw": PrintPaw(FindPart(words[1])); break;
                    case "event": PressEvent(FindPart(words[1]), words[2]); break;
                    case "field": SetField(FindPart(words[1]), words[2], words[3]); break;
                    case "hover": Hover(FindPart(words[1])); break;
                    case "mouse": Input.mousePosition = new Vector3(float.Parse(words[1], Inv), float.Parse(words[2], Inv), 0f); Say("mouse at " + Input.mousePosition.ToString("F0")); break;
                    case "key": PressKey(words[1], words[2]); break;
                    case "pick": Pick(words); break;
                    case "scale": Rescale(FindPart(words[1]), ParseVector(words[2])); break;
                    case "nets": PrintNets(); break;
                    case "save": SaveCraft(Path.GetFullPath(rest)); break;
                    default: Say("unknown command '" + words[0] + "'"); break;
                }
            }
            catch (Exception ex) when (ex is ArgumentException || ex is FormatException || ex is IndexOutOfRangeException || ex is IOException || ex is InvalidDataException)
            {
                // Only the listed exception types, plus subclasses such as FileNotFoundException
                // or ArgumentNullException, become error lines; any other exception leaves
                // Execute.
                Say("error: " + ex.Message);
            }
        }

        private static string LastWordBefore(string rest)
        {
            // Requires a space past index 0; with none the whole text is the caption, as in "Net
            // colour 0.5" giving "Net colour".
            int space = rest.LastIndexOf(' ');
            return space > 0 ? rest.Substring(0, space).Trim() : rest;
        }

        private void TypeText(string rest)
        {
            // The caption may contain spaces; the text is the last word.
            string caption = LastWordBefore(rest);
            // Whatever follows the caption is the text; with no space in rest the text is empty.
            string text = rest.Substring(caption.Length).Trim();
            GUIRecorder.Type(caption, text);
            FrameDriver.Step();
            Say("type '" + text + "' into '" + caption + "': " + GUIRecorder.LastOutcome);
        }

        private void PrintParts()
        {
            foreach (Part p in Parts)
            {
                output.WriteLine(PartIds[p] + "  " + p.partInfo.title + "  [" + string.Join(", ", p.Modules.Select(m => m.moduleName)) + "]"
                    + (p.symmetryCounterparts.Count > 0 ? "  sym: " + string.Join(", ", p.symmetryCounterparts.Select(s => PartIds[s])) : string.Empty));
            }
        }

        private void ClickToolbar()
        {
            // Takes the first registered button that is not null; without a launcher or button it
            // reports none.
            ApplicationLauncherButton button = ApplicationLauncher.Instance != null ? ApplicationLauncher.Instance.Buttons.FirstOrDefault(b => b != null) : null;
            if (button == null)
            {
                Say("no toolbar button");
                return;
            }
            // The state is read after Click, so it shows the result of the click.
            button.Click();
            Texture icon = button.Icon;
            Say("toolbar button " + (button.IsOn ? "on" : "off") + " (icon " + (icon != null ? icon.name + " " + icon.width + "x" + icon.height : "none") + ", scenes " + button.VisibleInScenes + ")");
        }

        private void PrintPanel()
        {
            // Only controls recorded for the window titled "CamoNet" are shown.
            List<GUIControl> controls = GUIRecorder.Controls.Where(c => c.Window == "CamoNet").ToList();
            if (controls.Count == 0)
            {
                Say("the CamoNet window is not open");
                return;
            }
            output.WriteLine("=== CamoNet window ===");
            foreach (GUIControl c in controls)
            {
                string state = c.Enabled ? string.Empty : " (disabled)";
                // Kinds not listed below are skipped without output.
                switch (c.Kind)
                {
                    case "Label": output.WriteLine("  " + c.Text); break;
                    case "Button": output.WriteLine("  [" + c.Text + "]" + state); break;
                    case "Cell": output.WriteLine("    (" + (c.Value == "selected" ? "*" : " ") + ") " + c.Text + state); break;
                    case "Toggle": output.WriteLine("  [" + (c.Value == "on" ? "x" : " ") + "] " + c.Text + state); break;
                    case "Slider": output.WriteLine("    slider " + c.Value + state); break;
                    case "TextField": output.WriteLine("    text \"" + c.Value + "\"" + state); break;
                    case "Image": output.WriteLine("    image " + c.Text + " " + c.Value); break;
                }
            }
        }

        private bool Visible(BaseEvent e)
        {
            // Events need active as well as the scene's flag; fields in Visible(BaseField) check
            // only the scene's flag.
            return e.active && (HighLogic.LoadedSceneIsEditor ? e.guiActiveEditor : e.guiActive);
        }

        private bool Visible(BaseField f)
        {
            return HighLogic.LoadedSceneIsEditor ? f.guiActiveEditor : f.guiActive;
        }

        private void PrintPaw(Part part)
        {
            output.WriteLine("=== PAW " + PartIds[part] + " (" + part.partInfo.title + ") ===");
            foreach (PartModule m in part.Modules)
            {
                foreach (BaseEvent e in m.Events.Where(Visible)) output.WriteLine("  [" + e.guiName + "]  (event " + e.name + ")");
                foreach (BaseField f in m.Fields.Where(Visible))
                {
                    // The range comes from the editor control even in flight.
                    var range = f.uiControlEditor as UI_FloatRange;
                    string value = Convert.ToString(f.value, Inv);
                    output.WriteLine("  " + f.guiName + " = " + value + (range != null ? "  [" + range.minValue.ToString(Inv) + ".." + range.maxValue.ToString(Inv) + "]" : string.Empty) + "  (field " + f.name + ")");
                }
            }
        }

        private void PressEvent(Part part, string name)
        {
            // The first module defining an event of that name supplies it; events hidden in this
            // scene count as missing.
            BaseEvent e = part.Modules.Select(m => m.Events[name]).FirstOrDefault(x => x != null);
            if (e == null || !Visible(e))
            {
                Say("no button '" + name + "' in the PAW of " + PartIds[part]);
                return;
            }
            Say("press [" + e.guiName + "] on " + PartIds[part]);
            // The event runs before the frame step, so the frame sees its effects.
            e.Invoke();
            FrameDriver.Step();
        }

        private void SetField(Part part, string name, string value)
        {
            BaseField f = part.Modules.Select(m => m.Fields[name]).FirstOrDefault(x => x != null);
            if (f == null || !Visible(f))
            {
                Say("no field '" + name + "' in the PAW of " + PartIds[part]);
                return;
            }
            var range = f.uiControlEditor as UI_FloatRange;
            // Float-range fields are clamped and written back in round-trip form; "150" with range
            // 0..100 becomes "100"; other fields get the raw string.
            if (range != null) value = Mathf.Clamp(float.Parse(value, Inv), range.minValue, range.maxValue).ToString("R", Inv);
            f.value = value;
            FrameDriver.Step();
            Say(f.guiName + " (" + name + ") = " + Convert.ToString(f.value, Inv) + " on " + PartIds[part]);
        }

        /// <summary>The centre of the part's own model, net and child parts left out.</summary>
        public Bounds PartBounds(Part part)
        {
            // Renderers named CamoNet_ and those whose nearest Part is another part are skipped;
            // with none left, the default zero Bounds at the origin is returned.
            Bounds bounds = new Bounds();
            bool first = true;
            foreach (MeshRenderer r in part.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (r.name.StartsWith("CamoNet_", StringComparison.Ordinal) || r.GetComponentInParent<Part>() != part) continue;
                // The first renderer's bounds start the box so the origin is not swept in.
                if (first) bounds = r.bounds; else bounds.Encapsulate(r.bounds);
                first = false;
            }
            return bounds;
        }

        private void Hover(Part part)
        {
            // The part's centre is projected to screen space and its depth dropped.
            Vector3 screen = Camera.main.WorldToScreenPoint(PartBounds(part).center);
            Input.mousePosition = new Vector3(screen.x, screen.y, 0f);
            Say("mouse over " + PartIds[part] + " at " + Input.mousePosition.ToString("F0"));
        }

        private void PressKey(string name, string action)
        {
            // Key names are matched ignoring case; an unknown name throws ArgumentException, which
            // Execute reports.
            KeyCode key = (KeyCode)Enum.Parse(typeof(KeyCode), name, true);
            // "tap" presses, steps a frame, releases, steps again; "down" and "up" only change the
            // key; any other action changes nothing but is still printed.
            if (action == "down" || action == "tap") Input.SetKey(key, true);
            if (action == "tap") FrameDriver.Step();
            if (action == "up" || action == "tap") Input.SetKey(key, false);
            if (action == "tap") FrameDriver.Step();
            Say("key " + key + " " + action);
        }

        private void Pick(string[] words)
        {
            ColorPicker picker = UnityEngine.Object.FindObjectsOfType<ColorPicker>().FirstOrDefault();
            if (picker == null)
            {
                Say("no colour picker is open");
                return;
            }
            // Components given as 0 to 255 are divided by 255 without clamping; 255 128 0 gives
            // (1, 0.502, 0) with alpha 1.
            picker.CurrentColor = new Color(float.Parse(words[1], Inv) / 255f, float.Parse(words[2], Inv) / 255f, float.Parse(words[3], Inv) / 255f, 1f);
            Say("picked " + picker.CurrentColor);
        }

        private void Rescale(Part part, Vector3 scale)
        {
            // Only the "model" child is scaled; linked child parts hang from the part transform
            // and keep their scale.
            part.transform.Find("model").localScale = scale;
            Say("model of " + PartIds[part] + " scaled to " + scale.ToString("F2"));
        }

        private void PrintNets()
        {
            foreach (Part p in Parts)
            {
                // A net object belongs to a part only when that part is its nearest Part, so child
                // parts' nets are not listed twice.
                var own = p.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith("CamoNet_", StringComparison.Ordinal) && t.GetComponentInParent<Part>() == p).ToList();
                Bounds partBounds = PartBounds(p);
                output.WriteLine(PartIds[p] + ": " + (own.Count == 0 ? "no net" : own.Count + " net object(s)") + "; part bounds " + Describe(partBounds));
                foreach (Transform t in own)
                {
                    var sb = new StringBuilder("  " + t.name + (t.gameObject.activeInHierarchy ? " active" : " inactive"));
                    MeshFilter filter = t.GetComponent<MeshFilter>();
                    MeshRenderer renderer = t.GetComponent<MeshRenderer>();
                    if (filter != null && filter.sharedMesh != null)
                    {
                        // Triangle count is the index count divided by three, over all submeshes.
                        sb.Append(" verts=" + filter.sharedMesh.vertexCount + " tris=" + filter.sharedMesh.triangles.Length / 3 + " submeshes=" + filter.sharedMesh.subMeshCount);
                        // The mean leaf colour is shown only for the object named CamoNet_Leaves.
                        if (t.name == "CamoNet_Leaves" && renderer != null) sb.Append(" leaf colour " + LeafColour(filter.sharedMesh, renderer.sharedMaterial));
                    }
                    if (renderer != null)
                    {
                        sb.Append(" bounds " + Describe(renderer.bounds));
                        Material material = renderer.sharedMaterial;
                        if (material != null)
                        {
                            Texture texture = material.mainTexture;
                            sb.Append(" shader='" + (material.shader != null ? material.shader.name : "none") + "' color=" + material.color
                                + " texture=" + (texture != null ? texture.name + " " + texture.width + "x" + texture.height : "none"));
                        }
                    }
                    output.WriteLine(sb.ToString());
                }
            }
        }

        /// <summary>The mean leaf colour: from the palette texture at each vertex's UV, else the vertex colours.</summary>
        public static Color LeafColour(Mesh mesh, Material material)
        {
            // Only a Texture2D main texture is sampled; other texture types count as none.
            var atlas = material != null ? material.mainTexture as Texture2D : null;
            Vector2[] uvs = mesh.uv;
            Color[] colors = mesh.colors;
            Color sum = Color.clear;
            for (int i = 0; i < mesh.vertexCount; i++)
            {
                // Vertex colours are used only when there is one per vertex; otherwise white, so
                // the mean is the texture's alone.
                Color c = colors.Length == mesh.vertexCount ? colors[i] : Color.white;
                // Texture sampling is skipped for unreadable textures, leaving just vertex
                // colours; coordinates are UV times size, truncated.
                if (atlas != null && atlas.isReadable) c *= atlas.GetPixel((int)(uvs[i].x * atlas.width), (int)(uvs[i].y * atlas.height));
                sum += c;
            }
            // An empty mesh returns clear instead of dividing by zero.
            return mesh.vertexCount > 0 ? sum / mesh.vertexCount : sum;
        }

        private static string Describe(Bounds b)
        {
            return "min " + b.min.ToString("F3") + " max " + b.max.ToString("F3");
        }

        private void SaveCraft(string path)
        {
            // Writes the same layout BuildCraft reads: part id, pos, rot, link, sym and MODULE
            // nodes, with values in round-trip form so a reload gives the same floats.
            var root = new ConfigNode("root");
            root.AddValue("ship", "Saved");
            root.AddValue("type", HighLogic.LoadedSceneIsEditor ? "VAB" : "FLIGHT");
            foreach (Part p in Parts)
            {
                ConfigNode node = root.AddNode("PART");
                node.AddValue("part", PartIds[p]);
                node.AddValue("partName", "Part");
                Vector3 pos = p.transform.position;
                Quaternion rot = p.transform.rotation;
                node.AddValue("pos", pos.x.ToString("R", Inv) + "," + pos.y.ToString("R", Inv) + "," + pos.z.ToString("R", Inv));
                node.AddValue("rot", rot.x.ToString("R", Inv) + "," + rot.y.ToString("R", Inv) + "," + rot.z.ToString("R", Inv) + "," + rot.w.ToString("R", Inv));
                // Links are taken from each part's children list, matching how BuildCraft filled
                // it.
                foreach (Part c in p.children) node.AddValue("link", PartIds[c]);
                foreach (Part s in p.symmetryCounterparts) node.AddValue("sym", PartIds[s]);
                // Each module writes into its own MODULE node, which BuildCraft pairs with config
                // modules by name.
                foreach (PartModule m in p.Modules) m.Save(node.AddNode("MODULE"));
            }
            root.Save(path);
            Say("saved " + Parts.Count + " part(s) to " + path);
        }
    }

    /// <summary>Box and cylinder meshes with per-face normals, for the stand-in parts' models.</summary>
    public static class Primitives
    {
        /// <summary>
        /// Each face gets four vertices of its own so normals stay flat: 24 vertices and 12
        /// triangles in all.
        /// </summary>
        public static Mesh Box(Vector3 size)
        {
            Vector3 h = size * 0.5f;
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var triangles = new List<int>();
            Vector3[] axes = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            foreach (Vector3 n in axes)
            {
                // u is chosen so it is never parallel to the face normal, and v is perpendicular
                // to both.
                Vector3 u = Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up;
                Vector3 v = Vector3.Cross(n, u);
                int start = vertices.Count;
                foreach (Vector2 corner in new[] { new Vector2(-1, -1), new Vector2(1, -1), new Vector2(1, 1), new Vector2(-1, 1) })
                {
                    // For n = right, u = up, v = forward, corner (−1, −1) gives (1, −1, −1) scaled
                    // by half the size.
                    vertices.Add(Vector3.Scale(n + u * corner.x + v * corner.y, h));
                    normals.Add(n);
                }
                AddQuad(triangles, start, start + 1, start + 2, start + 3, vertices, n);
            }
            return Make(vertices, normals, triangles);
        }

        /// <summary>A cylinder along Y; size.x and size.z are the diameters, size.y the height.</summary>
        public static Mesh Cylinder(Vector3 size, int segments)
        {
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var triangles = new List<int>();
            float hy = size.y * 0.5f;
            for (int i = 0; i < segments; i++)
            {
                float a0 = i * 2f * Mathf.PI / segments, a1 = (i + 1) * 2f * Mathf.PI / segments;
                // x and z are scaled separately, so unequal diameters give an elliptical
                // cross-section.
                Vector3 p0 = new Vector3(Mathf.Cos(a0) * size.x * 0.5f, 0f, Mathf.Sin(a0) * size.z * 0.5f);
                Vector3 p1 = new Vector3(Mathf.Cos(a1) * size.x * 0.5f, 0f, Mathf.Sin(a1) * size.z * 0.5f);
                int start = vertices.Count;
                vertices.AddRange(new[] { p0 + Vector3.down * hy, p1 + Vector3.down * hy, p1 + Vector3.up * hy, p0 + Vector3.up * hy });
                normals.AddRange(new[] { new Vector3(Mathf.Cos(a0), 0f, Mathf.Sin(a0)), new Vector3(Mathf.Cos(a1), 0f, Mathf.Sin(a1)), new Vector3(Mathf.Cos(a1), 0f, Mathf.Sin(a1)), new Vector3(Mathf.Cos(a0), 0f, Mathf.Sin(a0)) });
                // The segment's mid-direction serves as the outward reference for winding the side
                // quad.
                AddQuad(triangles, start, start + 1, start + 2, start + 3, vertices, (p0 + p1).normalized);
                // The top cap is built first, then the bottom, each fanning from its centre.
                foreach (float y in new[] { hy, -hy })
                {
                    int c = vertices.Count;
                    Vector3 n = y > 0f ? Vector3.up : Vector3.down;
                    vertices.AddRange(new[] { new Vector3(0f, y, 0f), p0 + Vector3.up * y, p1 + Vector3.up * y });
                    normals.AddRange(new[] { n, n, n });
                    AddTriangle(triangles, c, c + 1, c + 2, vertices, n);
                }
            }
            return Make(vertices, normals, triangles);
        }

        private static void AddQuad(List<int> triangles, int a, int b, int c, int d, List<Vector3> vertices, Vector3 outward)
        {
            // The quad's corners must run in order around its edge, since it is split along the
            // a–c diagonal.
            AddTriangle(triangles, a, b, c, vertices, outward);
            AddTriangle(triangles, a, c, d, vertices, outward);
        }

        /// <summary>Winds the triangle clockwise seen from outside, as Unity's front faces are.</summary>
        private static void AddTriangle(List<int> triangles, int a, int b, int c, List<Vector3> vertices, Vector3 outward)
        {
            // The cross product gives the triangle's facing; if it disagrees with the outward
            // direction, b and c are swapped, and a degenerate triangle also ends up swapped.
            Vector3 n = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]);
            if (Vector3.Dot(n, outward) > 0f) triangles.AddRange(new[] { a, b, c });
            else triangles.AddRange(new[] { a, c, b });
        }

        private static Mesh Make(List<Vector3> vertices, List<Vector3> normals, List<int> triangles)
        {
            // Vertices are set before triangles, because Unity checks triangle indices against the
            // vertex count on assignment.
            var mesh = new Mesh { vertices = vertices.ToArray(), normals = normals.ToArray() };
            mesh.triangles = triangles.ToArray();
            // Bounds are recalculated so renderer bounds used by PartBounds and the camera framing
            // are right.
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
