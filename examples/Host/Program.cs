// The host's part, and no more: it sets the screen, adds Plugin to a new GameObject as the loader
// does, and plays a scenario at 60 frames a second, as the game and the engine would.
// Usage: dotnet run --project examples/Host -- <scenario.json>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace OverlayHUD
{
    static class Program
    {
        const int UILayer = 5;
        static readonly JsonSerializerSettings ReplaceLists = new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace };
        static readonly Vector3[] Corners = new Vector3[4];

        /// <summary>
        /// A scenario is {"screen": [w, h], "gameCanvas": bool, "steps": [...]}. Each step, at its
        /// time "at" in seconds, may set "state", "config", "mouse", "cursorLocked" and "print".
        /// </summary>
        static void Main(string[] args)
        {
            JObject scenario = JObject.Parse(File.ReadAllText(args[0]));
            JToken screen = scenario["screen"] ?? new JArray(1920, 1080);
            Screen.width = (int)screen[0];
            Screen.height = (int)screen[1];
            if ((bool?)scenario["gameCanvas"] == true) CreateGameCanvas();
            var loader = new GameObject("BepInEx_Manager");
            Plugin plugin = loader.AddComponent<Plugin>();
            List<JToken> steps = scenario["steps"].OrderBy(step => (double)step["at"]).ToList();
            int frames = (int)Math.Round((double)steps.Last()["at"] * 60d);
            for (int frame = 0, next = 0; frame <= frames; frame++)
            {
                Time.realtimeSinceStartup = frame / 60f;
                Time.unscaledDeltaTime = frame == 0 ? 0f : 1f / 60f;
                bool print = false;
                for (; next < steps.Count && Math.Round((double)steps[next]["at"] * 60d) <= frame; next++) print |= Apply(steps[next], plugin);
                loader.SendMessage("Update");
                Canvas.ForceUpdateCanvases();
                if (print) Print(string.Format(CultureInfo.InvariantCulture, "at {0:0.00} s", Time.realtimeSinceStartup));
            }
            Print("at the end");
            UnityEngine.Object.Destroy(loader);
            Console.WriteLine(GameObject.Find("OverlayHUD.Native") == null ? "plug-in destroyed: OverlayHUD.Native is gone" : "OverlayHUD.Native is still there");
        }

        /// <summary>
        /// The game's HUD canvas on the UI layer, drawn at half the screen's resolution by its overlay
        /// camera into a render texture.
        /// </summary>
        static void CreateGameCanvas()
        {
            var hud = new GameObject("HUDCanvas", typeof(RectTransform), typeof(Canvas)) { layer = UILayer };
            hud.GetComponent<Canvas>().renderMode = RenderMode.WorldSpace;
            ((RectTransform)hud.transform).sizeDelta = new Vector2(Screen.width / 2, Screen.height / 2);
            hud.AddComponent<HUDCanvas>();
            var overlay = new GameObject("CameraOverlay");
            Camera camera = overlay.AddComponent<Camera>();
            camera.targetTexture = new RenderTexture(Screen.width / 2, Screen.height / 2, 24);
            camera.cullingMask = 1 << UILayer;
            overlay.AddComponent<CameraOverlay>();
        }

        /// <summary>
        /// Lists in "state" replace the old ones rather than add to them.
        /// </summary>
        static bool Apply(JToken step, Plugin plugin)
        {
            if (step["state"] is JObject state) JsonConvert.PopulateObject(state.ToString(), Plugin.State, ReplaceLists);
            if (step["config"] is JObject config)
                foreach (JProperty section in config.Properties())
                    foreach (JProperty key in ((JObject)section.Value).Properties())
                    {
                        ConfigEntryBase entry = plugin.Config[section.Name, key.Name];
                        entry.BoxedValue = key.Value.ToObject(entry.SettingType);
                    }
            if (step["mouse"] is JArray mouse) Input.mousePosition = new Vector3((float)mouse[0], (float)mouse[1], 0f);
            if (step["cursorLocked"] != null) Cursor.lockState = (bool)step["cursorLocked"] ? CursorLockMode.Locked : CursorLockMode.None;
            return (bool?)step["print"] == true;
        }

        static void Print(string title)
        {
            Console.WriteLine("--- " + title);
            GameObject root = GameObject.Find("OverlayHUD.Native");
            if (root == null) Console.WriteLine("OverlayHUD.Native is not active");
            else Print(root.transform, 0);
        }

        /// <summary>
        /// One active object a line: its name, the world position of its bottom-left corner (screen
        /// pixels in screen space) and its size, then what each component shows.
        /// </summary>
        static void Print(Transform transform, int depth)
        {
            if (!transform.gameObject.activeSelf) return;
            ((RectTransform)transform).GetWorldCorners(Corners);
            var line = new StringBuilder().Append(' ', depth * 2).Append(transform.gameObject.name).AppendFormat(CultureInfo.InvariantCulture,
                " ({0:0.#}, {1:0.#}) {2:0.#}x{3:0.#}", Corners[0].x, Corners[0].y, Corners[2].x - Corners[0].x, Corners[2].y - Corners[0].y);
            foreach (Component component in transform.gameObject.GetComponents<Component>())
            {
                if (component is Canvas canvas && transform.parent == null) line.Append(" canvas ").Append(canvas.renderMode).Append(" order ").Append(canvas.sortingOrder);
                if (component is CanvasGroup group) line.AppendFormat(CultureInfo.InvariantCulture, " group alpha {0:0.##}", group.alpha);
                if (component is NativeBitmapText text) line.Append(" text \"").Append(text.Value).Append('"');
                if (component is RawImage image) line.Append(" texture ").Append(image.texture?.name ?? "none");
                if (component is Graphic graphic)
                    line.AppendFormat(CultureInfo.InvariantCulture, graphic.enabled ? " alpha {0:0.##} vertices {1}" : " (disabled)", graphic.color.a, graphic.mesh.currentVertCount);
            }
            Console.WriteLine(line);
            for (int i = 0; i < transform.childCount; i++) Print(transform.GetChild(i), depth + 1);
        }
    }
}
