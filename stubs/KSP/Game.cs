// Stand-in for KSP's game services that the plug-in calls: scenes (HighLogic, GameScenes),
// GameEvents, the toolbar (ApplicationLauncher), screen messages, the texture database, the editor
// ship, the flight vessel and camera, and the UI objects behind KSP's colour picker. The example
// host fills them in as KSP would.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Events;

public enum GameScenes
{
    LOADING = 0,
    EDITOR = 6,
    FLIGHT = 7
}

public static class HighLogic
{
    public static GameScenes LoadedScene = GameScenes.LOADING;
    public static GUISkin Skin;
    public static bool LoadedSceneIsEditor { get { return LoadedScene == GameScenes.EDITOR; } }
    public static bool LoadedSceneIsFlight { get { return LoadedScene == GameScenes.FLIGHT; } }
}

public class EventVoid
{
    public delegate void OnEvent();

    private readonly List<OnEvent> handlers = new List<OnEvent>();
    public void Add(OnEvent handler) { handlers.Add(handler); }
    public void Remove(OnEvent handler) { handlers.RemoveAll(h => h == handler); }

    public void Fire()
    {
        foreach (OnEvent h in handlers.ToArray()) h();
    }
}

public class EventData<T>
{
    public delegate void OnEvent(T data);

    private readonly List<OnEvent> handlers = new List<OnEvent>();
    public void Add(OnEvent handler) { handlers.Add(handler); }
    public void Remove(OnEvent handler) { handlers.RemoveAll(h => h == handler); }

    public void Fire(T data)
    {
        foreach (OnEvent h in handlers.ToArray()) h(data);
    }
}

public static class GameEvents
{
    public static readonly EventVoid onGUIApplicationLauncherReady = new EventVoid();
    public static readonly EventVoid onGUIApplicationLauncherDestroyed = new EventVoid();
    public static readonly EventData<GameScenes> onGameSceneLoadRequested = new EventData<GameScenes>();
}

public enum ScreenMessageStyle
{
    UPPER_CENTER = 1
}

public sealed class ScreenMessage
{
    public string message;
    public float duration;
    public ScreenMessageStyle style;
}

public static class ScreenMessages
{
    public static ScreenMessage PostScreenMessage(string message, float duration, ScreenMessageStyle style)
    {
        // Only writes the text to the console with a prefix; the returned object keeps the
        // duration and style, but nothing appears on screen, unlike KSP, which shows the message
        // over the game view.
        Console.WriteLine("[screen] " + message);
        return new ScreenMessage { message = message, duration = duration, style = style };
    }
}

/// <summary>The textures KSP loads from GameData: here the PNG files, decoded with StbImageSharp.</summary>
public sealed class GameDatabase
{
    public sealed class TextureInfo
    {
        public string name;
        public Texture2D texture;
        public bool isNormalMap;
    }

    public static GameDatabase Instance;
    public List<TextureInfo> databaseTexture = new List<TextureInfo>();

    public Texture2D GetTexture(string url, bool asNormalMap)
    {
        TextureInfo info = databaseTexture.Find(t => t.name == url && t.isNormalMap == asNormalMap);
        return info != null ? info.texture : null;
    }

    /// <summary>
    /// Loads every PNG under the GameData folder, named by its path under GameData without the
    /// extension, and makes it non-readable as KSP does for textures it does not keep on the CPU.
    /// </summary>
    public void LoadTextures(string gameDataFolder)
    {
        string root = Path.GetFullPath(gameDataFolder);
        if (!Directory.Exists(root)) return;
        var files = new List<string>(Directory.GetFiles(root, "*.png", SearchOption.AllDirectories));
        files.Sort(StringComparer.Ordinal);
        foreach (string file in files)
        {
            string relative = file.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar, '/').Replace('\\', '/');
            string name = relative.Substring(0, relative.Length - Path.GetExtension(relative).Length);
            StbImageSharp.ImageResult image;
            try
            {
                using (FileStream stream = File.OpenRead(file))
                {
                    image = StbImageSharp.ImageResult.FromStream(stream, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("GameDatabase: could not load '" + relative + "': " + ex.Message);
                continue;
            }
            var texture = new Texture2D(image.Width, image.Height, TextureFormat.RGBA32, true) { name = name };
            var pixels = new Color32[image.Width * image.Height];
            // Image rows run top-down; Unity's pixel rows start at the bottom.
            for (int y = 0; y < image.Height; y++)
            {
                for (int x = 0; x < image.Width; x++)
                {
                    int i = ((image.Height - 1 - y) * image.Width + x) * 4;
                    pixels[y * image.Width + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply(true, true);
            databaseTexture.Add(new TextureInfo { name = name, texture = texture });
        }
    }
}

public sealed class ShipConstruct
{
    public List<Part> parts = new List<Part>();
}

public class EditorLogic : MonoBehaviour
{
    public static EditorLogic fetch;
    public ShipConstruct ship;

    public static Part RootPart
    {
        get { return fetch != null && fetch.ship != null && fetch.ship.parts.Count > 0 ? fetch.ship.parts[0] : null; }
    }
}

public class Vessel : MonoBehaviour
{
    public List<Part> parts = new List<Part>();
    public Part rootPart;
}

public static class FlightGlobals
{
    public static Vessel ActiveVessel;
}

public class FlightCamera : MonoBehaviour
{
    public static FlightCamera fetch;
    public Camera mainCamera;
}

public static class MonoUtilities
{
    /// <summary>KSP rebuilds the part's open PAW; the host reads Events and Fields whenever it prints one.</summary>
    public static void RefreshPartContextWindow(Part part)
    {
    }
}

namespace KSP.UI
{
    public class UIMasterController : MonoBehaviour
    {
        public static UIMasterController Instance;
        public Canvas mainCanvas;
    }

    public class UIPartActionItem : MonoBehaviour
    {
    }

    public class UIPartActionController : MonoBehaviour
    {
        public static UIPartActionController Instance;
        private List<UIPartActionItem> fieldPrefabs = new List<UIPartActionItem>();
    }

    public class ColorPicker : MonoBehaviour
    {
        public sealed class ColorChangedEvent : UnityEvent<Color>
        {
        }

        private Color current = Color.white;
        public ColorChangedEvent onValueChanged = new ColorChangedEvent();

        /// <summary>Setting the colour raises onValueChanged, as a player's pick does.</summary>
        public Color CurrentColor
        {
            get { return current; }
            set
            {
                current = value;
                onValueChanged.Invoke(value);
            }
        }
    }

    public class UIPartActionColorPicker : UIPartActionItem
    {
        public GameObject colorSelectWindow;
        public ColorPicker colorPicker;
        public bool showingColorSelectWindow;
    }
}

namespace KSP.UI.Screens
{
    public class ApplicationLauncherButton : MonoBehaviour
    {
        internal Callback onTrue;
        internal Callback onFalse;
        internal Callback onDisable;
        public ApplicationLauncher.AppScenes VisibleInScenes { get; internal set; }
        public Texture Icon { get; internal set; }
        public bool IsOn { get; private set; }

        public void SetTrue(bool makeCall = true)
        {
            IsOn = true;
            if (makeCall && onTrue != null) onTrue();
        }

        public void SetFalse(bool makeCall = true)
        {
            IsOn = false;
            if (makeCall && onFalse != null) onFalse();
        }

        /// <summary>A player's click toggles the button and makes the call.</summary>
        public void Click()
        {
            if (IsOn) SetFalse(true);
            else SetTrue(true);
        }
    }

    public class ApplicationLauncher : MonoBehaviour
    {
        [Flags]
        public enum AppScenes
        {
            FLIGHT = 2,
            VAB = 8,
            SPH = 16
        }

        public static ApplicationLauncher Instance;
        public static bool Ready;
        public readonly List<ApplicationLauncherButton> Buttons = new List<ApplicationLauncherButton>();

        public ApplicationLauncherButton AddModApplication(Callback onTrue, Callback onFalse, Callback onHover, Callback onHoverOut,
            Callback onEnable, Callback onDisable, AppScenes visibleInScenes, Texture texture)
        {
            // onHover, onHoverOut and onEnable are accepted but never kept or called in this stub,
            // unlike KSP, which calls them when the pointer enters or leaves the button and when
            // the button is enabled; onDisable is kept but nothing here calls it.
            var go = new GameObject("AppLauncherButton");
            go.transform.SetParent(transform, false);
            ApplicationLauncherButton button = go.AddComponent<ApplicationLauncherButton>();
            button.onTrue = onTrue;
            button.onFalse = onFalse;
            button.onDisable = onDisable;
            button.VisibleInScenes = visibleInScenes;
            button.Icon = texture;
            Buttons.Add(button);
            return button;
        }

        public void RemoveModApplication(ApplicationLauncherButton button)
        {
            if (button == null) return;
            Buttons.Remove(button);
            UnityEngine.Object.Destroy(button.gameObject);
        }
    }
}
