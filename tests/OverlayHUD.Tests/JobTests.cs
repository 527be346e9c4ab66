/*
 * Drives the plug-in end to end, the way the game would. Each test builds a Game, which resets the
 * shared engine statics and Plugin.State and then adds Plugin to a loader object. The test then
 * writes config entries through Set, plays frames with Play, and inspects what was built by object
 * name. Named walks only the active objects under the OverlayHUD.Native root, Label and Texts read
 * NativeBitmapText values from the Text children it finds, and Corners gives world corners for
 * checking placement. Disposing a Game destroys the loader, and destroying the loader is what
 * removes the HUD root before the next test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OverlayHUD.Tests
{
    /// <summary>
    /// Each job run from the start as the loader and the game run the mod: AddComponent&lt;Plugin&gt;,
    /// Plugin.State, config entries, then frames of SendMessage("Update") and
    /// Canvas.ForceUpdateCanvases(). The engine stand-in's state is shared, so tests run one at a
    /// time.
    /// </summary>
    public class JobTests
    {
        static NativeHudState State => Plugin.State;

        /// <summary>
        /// Shared sample monster: three of them, 80 of 100 health (a 0.8 bar), needing strength 2.
        /// The card, tooltip and damage tests check these exact values.
        /// </summary>
        static NativeHudState.Monster Gnome() => new NativeHudState.Monster
        {
            Id = 1, Name = "Gnome", Seen = true, Alive = true, Count = 3, Tier = 1, Health = 80f, MaxHealth = 100f, RequiredStrength = 2f
        };

        [Fact]
        public void StartBuildsTheRootAndDestroyingThePluginRemovesIt()
        {
            using var game = new Game();
            // Frames with Visible off must leave the root unbuilt; it appears only after Visible
            // is switched on.
            State.Visible = false;
            game.Play(.1f);
            Assert.Null(Game.Root);
            State.Visible = true;
            game.Play(.1f);
            Assert.NotNull(Game.Root);
            // Destroying the loader object alone takes the root away; Dispose calls Destroy on it
            // again at the end of the test.
            UnityEngine.Object.Destroy(game.Loader);
            Assert.Null(Game.Root);
        }

        [Fact]
        public void CardsShowCountStrengthHealthRespawnAndDamage()
        {
            using var game = new Game();
            // Three strength upgrades: the gnome, needing 2, gets the green pill and the chef,
            // needing 5, gets the red one.
            State.Upgrades["strength"] = 3;
            State.Monsters.Add(Gnome());
            // The chef is left not alive with a respawn time. After one second of frames, 65.5 - 1
            // = 64.5 seconds remain, and the pill reads 1:05.
            State.Monsters.Add(new NativeHudState.Monster { Id = 2, Name = "Chef", Seen = true, Count = 1, RequiredStrength = 5f, RespawnAt = 65.5d, RespawnDuration = 60d });
            game.Play(1f);
            List<Transform> cards = Game.Named("Monster");
            Assert.Equal(2, cards.Count);
            Assert.Equal("x3", Game.Label(cards[0], "CountPill").Value);
            NativeBitmapText light = Game.Label(cards[0], "StrengthPill"), heavy = Game.Label(cards[1], "StrengthPill");
            Assert.Equal("2", light.Value);
            Assert.Equal((Color)new Color32(76, 175, 80, 255), light.color);
            Assert.Equal((Color)new Color32(255, 68, 68, 255), heavy.color);
            // The health fill is 80/100 of a 68-unit track, compared to three decimals.
            Assert.Equal(68f * .8f, Game.Named("Health", cards[0])[0].GetComponent<RectTransform>().sizeDelta.x, 3);
            Assert.Equal("1:05", Game.Label(cards[1], "CooldownPill").Value);
            // Health drops from 80 to 62 over 12 frames, which gives an 18-point damage pill.
            State.Monsters[0].Health = 62f;
            game.Play(.2f);
            Assert.Equal("-18 HP", Game.Label(cards[0], "DamagePill").Value);
            // A changed StartedAt counts as a new level: every card object is replaced, though
            // there are still two of them.
            State.StartedAt = 1.2d;
            game.Play(.1f);
            Assert.Empty(Game.Named("Monster").Intersect(cards));
            Assert.Equal(2, Game.Named("Monster").Count);
            // An unset (NaN) start is one level, not a new one each frame, so its cards fade in.
            State.StartedAt = double.NaN;
            game.Play(1f);
            Assert.Equal(1f, Game.Named("Monster")[0].GetComponent<CanvasGroup>().alpha);
        }

        [Fact]
        public void HeaderShowsLevelTimerValuesAndUpgradesByCount()
        {
            using var game = new Game();
            // A single upgrade row keeps the three upgrade icons on one line, so their order shows
            // along x alone.
            game.Set("UpgradeRows", 1);
            State.Level = 3;
            // The level started 124.5 s before time zero, so after one second the timer holds
            // 125.5 s and shows 02:05.
            State.StartedAt = -124.5d;
            State.MapValue = 12345;
            State.LostValue = 2500;
            State.Upgrades = new Dictionary<string, int> { { "health", 1 }, { "strength", 3 }, { "stamina", 2 } };
            game.Play(1f);
            Assert.Equal(new[] { "УРОВЕНЬ", "3", "02:05" }, Game.Texts(Game.Named("Level")[0]));
            Assert.Equal(new[] { "КАРТА", "$12,345" }, Game.Texts(Game.Named("MapValue")[0]));
            Assert.Equal(new[] { "ПОТЕРЯ", "$2,500" }, Game.Texts(Game.Named("LostValue")[0]));
            // GetWorldCorners puts the bottom-left corner first, so [0].x is each icon's left
            // edge. Strength (3) must sit left of stamina (2), and stamina left of health (1).
            float[] lefts = Array.ConvertAll(new[] { "strength", "stamina", "health" }, key => Game.Corners(Game.Named(key)[0])[0].x);
            Assert.True(lefts[0] < lefts[1] && lefts[1] < lefts[2], string.Join(", ", lefts));
        }

        [Fact]
        public void DestroyedItemNoticeShowsAndIsGoneSixSecondsLater()
        {
            using var game = new Game();
            // The notice is switched on through its config entry before the alert is set in the
            // state.
            game.Set("ShowDestroyedItemAlerts", true);
            State.LastDestroyedItem = new NativeHudState.DestroyedItemAlert { Player = "Alice", Item = "Golden Vase" };
            game.Play(1f);
            // Player and item come out upper-cased, with the Russian action word between them.
            Assert.Equal(new[] { "ALICE", "РАЗРУШИЛ", "GOLDEN VASE" }, Game.Texts(Game.Named("DestroyedItemAlert")[0]));
            // Another 5.1 seconds on top of the first 1 passes the six-second life of a notice, so
            // it is gone.
            game.Play(5.1f);
            Assert.Empty(Game.Named("DestroyedItemAlert"));
        }

        [Fact]
        public void TooltipNamesTheMonsterUnderTheMouseInRussianAndEnglish()
        {
            using var game = new Game();
            game.Set("ShowTooltips", true);
            State.Monsters.Add(Gnome());
            game.Play(1f);
            // Hover puts the mouse on the card's centre and plays 6 frames, enough for the tooltip
            // to appear.
            game.Hover(Game.Named("Monster")[0]);
            Assert.Equal(new[] { "Гном", "ХП: 80 / 100", "Сила: 2" }, Game.Texts(Game.Named("Tooltip")[0]));
            // Switching Language to en at run time retranslates the open tooltip's name and labels
            // within the next frames.
            game.Set("Language", "en");
            game.Play(.1f);
            Assert.Equal(new[] { "Gnome", "HP: 80 / 100", "Strength: 2" }, Game.Texts(Game.Named("Tooltip")[0]));
        }

        [Fact]
        public void GameUIEffectsMoveTheHudIntoWorldSpaceOnlyWhenTheGameCanvasIsReady()
        {
            // Console output is captured because the test checks the plug-in's log lines saying
            // whether game UI effects are available.
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            GameObject hud = null, overlay = null;
            try
            {
                // Imitates the game's own HUD: a 960 by 540 world-space canvas on layer 5 carrying
                // HUDCanvas.
                hud = new GameObject("HUDCanvas", typeof(RectTransform), typeof(Canvas)) { layer = 5 };
                hud.GetComponent<Canvas>().renderMode = RenderMode.WorldSpace;
                ((RectTransform)hud.transform).sizeDelta = new Vector2(960f, 540f);
                hud.AddComponent<HUDCanvas>();
                overlay = new GameObject("CameraOverlay");
                Camera camera = overlay.AddComponent<Camera>();
                // The overlay camera draws only layer 5 (mask 1 << 5 = 32), the same layer as the
                // HUD canvas.
                camera.cullingMask = 1 << 5;
                overlay.AddComponent<CameraOverlay>();
                using var game = new Game();
                game.Play(.1f);
                // The game's camera does not yet render to a texture, so its UI cannot take the HUD.
                Assert.Equal(RenderMode.ScreenSpaceOverlay, Game.Root.GetComponent<Canvas>().renderMode);
                Assert.Contains("game UI effects unavailable", log.ToString());
                // After the camera gets a RenderTexture, 36 more frames are enough for the root
                // canvas to become world space with sorting order 1 on layer 5.
                camera.targetTexture = new RenderTexture(960, 540, 24);
                game.Play(.6f);
                Canvas canvas = Game.Root.GetComponent<Canvas>();
                Assert.Equal((RenderMode.WorldSpace, 1, 5), (canvas.renderMode, canvas.sortingOrder, Game.Root.gameObject.layer));
                Assert.Contains("game UI effects active", log.ToString());
            }
            finally
            {
                // Restores the console and removes the imitation game objects and their static
                // instances even when an assert fails, because this engine state is shared with
                // later tests.
                Console.SetOut(console);
                UnityEngine.Object.Destroy(hud);
                UnityEngine.Object.Destroy(overlay);
                HUDCanvas.instance = null;
                CameraOverlay.instance = null;
            }
        }

        [Fact]
        public void PlacementFollowsAlignmentAndHiddenCutsTheHud()
        {
            using var game = new Game();
            // With left alignment, the panel's bottom-left corner sits 20 units from the screen's
            // left edge.
            game.Set("Alignment", "Left");
            game.Play(.5f);
            Assert.Equal(20f, Game.Corners(Game.Named("Panel")[0])[0].x, 2);
            game.Set("Alignment", "Right");
            game.Play(.1f);
            // Right alignment puts the top-right corner at 1920 - 20 = 1900.
            Assert.Equal(1900f, Game.Corners(Game.Named("Panel")[0])[2].x, 2);
            // Hidden removes the whole root, not just the panel.
            State.Hidden = true;
            game.Play(.1f);
            Assert.Null(Game.Root);
        }

        [Fact]
        public void ColumnCountOfZeroIsReadAsOneColumn()
        {
            using var game = new Game();
            State.Monsters.Add(Gnome());
            State.Monsters.Add(new NativeHudState.Monster { Id = 2, Name = "Chef", Seen = true, Alive = true, Count = 1 });
            // The first half second builds the cards under the default column count, before the
            // count is set to zero.
            game.Play(.5f);
            game.Set("HorizontalColumns", 0);
            game.Play(1f);
            List<Transform> cards = Game.Named("Monster");
            // Zero columns behaves as one: both cards share a left edge, and the first one sits
            // higher, since world y grows upward.
            Assert.Equal(Game.Corners(cards[0])[0].x, Game.Corners(cards[1])[0].x, 2);
            Assert.True(Game.Corners(cards[0])[0].y > Game.Corners(cards[1])[0].y);
        }

        [Fact]
        public void SettingChangedWhileRunningReachesTheHud()
        {
            using var game = new Game();
            game.Play(.1f);
            Assert.Equal("УРОВЕНЬ", Game.Texts(Game.Named("Level")[0])[0]);
            game.Set("Language", "en");
            game.Play(.1f);
            Assert.Equal("LEVEL", Game.Texts(Game.Named("Level")[0])[0]);
        }

        [Fact]
        public void UpgradeTooltipTakesItsNameFromNamesJson()
        {
            using var game = new Game();
            game.Set("ShowTooltips", true);
            // tumbleClimb's Russian name comes from the names table and is the tooltip's only
            // line.
            State.Upgrades["tumbleClimb"] = 1;
            game.Play(.5f);
            game.Hover(Game.Named("tumbleClimb")[0]);
            Assert.Equal(new[] { "Подъём в кувырке" }, Game.Texts(Game.Named("Tooltip")[0]));
        }

        [Fact]
        public void CardWithoutArtOrMaxHealthFallsBackToNewArtAndNoBar()
        {
            using var game = new Game();
            // Blob has no MaxHealth. Its icon falls back to new.png, the unknown shimmer is
            // enabled, and the health track is fully transparent.
            State.Monsters.Add(new NativeHudState.Monster { Id = 7, Name = "Blob", Seen = true, Alive = true, Health = 10f });
            game.Play(1f);
            Transform card = Game.Named("Monster")[0];
            Assert.Equal("new.png", Game.Named("Icon", card)[0].GetComponent<RawImage>().texture.name);
            Assert.True(Game.Named("UnknownShimmer", card)[0].GetComponent<NativeShimmer>().enabled);
            Assert.Equal(0f, Game.Named("HealthTrack", card)[0].GetComponent<CanvasGroup>().alpha);
        }

        [Fact]
        public void TooltipHidesWhileTheCursorIsLocked()
        {
            using var game = new Game();
            game.Set("ShowTooltips", true);
            State.Monsters.Add(Gnome());
            game.Play(1f);
            game.Hover(Game.Named("Monster")[0]);
            Assert.Single(Game.Named("Tooltip"));
            // Locking the cursor removes the tooltip within the next frames, even though the mouse
            // has not moved.
            Cursor.lockState = CursorLockMode.Locked;
            game.Play(.1f);
            Assert.Empty(Game.Named("Tooltip"));
        }
    }

    /// <summary>
    /// The host's part: a 1920×1080 screen, the plug-in added as the loader adds it, and frames at
    /// 60 a second.
    /// </summary>
    sealed class Game : IDisposable
    {
        /// <summary>
        /// The object is named after the mod loader's manager. The plug-in is a component on it,
        /// and SendMessage on it delivers each frame's Update.
        /// </summary>
        internal readonly GameObject Loader;
        internal readonly Plugin Plugin;

        /// <summary>
        /// Every shared static the tests touch is reset before the plug-in is added. Its first
        /// frames then see time zero, the mouse at the origin, an unlocked cursor and an empty,
        /// visible state. Otherwise, one test's changes would leak into the next.
        /// </summary>
        internal Game()
        {
            Screen.width = 1920;
            Screen.height = 1080;
            Time.realtimeSinceStartup = 0f;
            Input.mousePosition = Vector3.zero;
            Cursor.lockState = CursorLockMode.None;
            NativeHudState state = Plugin.State;
            state.Hidden = false;
            state.Visible = true;
            state.Level = state.MapValue = state.LostValue = 0;
            state.StartedAt = 0d;
            state.Upgrades = new Dictionary<string, int>();
            state.Monsters = new List<NativeHudState.Monster>();
            state.LastDestroyedItem = null;
            Loader = new GameObject("BepInEx_Manager");
            // Added last, so the plug-in starts against the freshly reset state.
            Plugin = Loader.AddComponent<Plugin>();
        }

        /// <summary>
        /// Null whenever no HUD root exists; the tests use this to check that the HUD was torn
        /// down.
        /// </summary>
        internal static Transform Root => GameObject.Find("OverlayHUD.Native")?.transform;

        /// <summary>
        /// Writes a config entry in the HUD section by key; the running plug-in picks the value up
        /// on later frames.
        /// </summary>
        internal void Set(string key, object value) { Plugin.Config["HUD", key].BoxedValue = value; }

        internal void Play(float seconds)
        {
            // The frame count is seconds × 60, rounded: .1 gives 6 frames, .5 gives 30, and 5.1
            // gives 306.
            for (int frame = 0; frame < Math.Round(seconds * 60f); frame++)
            {
                // The frame delta and the real clock both step by 1/60 s. After 60 frames,
                // realtimeSinceStartup is about 1.0; it is summed in float, so not exactly.
                Time.unscaledDeltaTime = 1f / 60f;
                Time.realtimeSinceStartup += 1f / 60f;
                Loader.SendMessage("Update");
                // Canvas layout is forced after each Update, so the positions read by Corners
                // reflect that frame.
                Canvas.ForceUpdateCanvases();
            }
        }

        /// <summary>
        /// Moves the mouse to the middle of the object and plays a frame.
        /// </summary>
        internal void Hover(Transform target)
        {
            Vector3[] corners = Corners(target);
            // The mouse goes to the midpoint of the bottom-left and top-right corners, with z at
            // 0.
            Input.mousePosition = new Vector3((corners[0].x + corners[2].x) / 2f, (corners[0].y + corners[2].y) / 2f);
            Play(.1f);
        }

        internal static Vector3[] Corners(Transform target)
        {
            // Filled in GetWorldCorners order: bottom-left, top-left, top-right, bottom-right. A
            // target that is not a RectTransform throws InvalidCastException at the cast.
            var corners = new Vector3[4];
            ((RectTransform)target).GetWorldCorners(corners);
            return corners;
        }

        /// <summary>
        /// The active objects of that name under the root, or under from, in hierarchy order.
        /// </summary>
        internal static List<Transform> Named(string name, Transform from = null)
        {
            var found = new List<Transform>();
            // Depth-first in child order. An inactive child is skipped together with its whole
            // subtree, while a match's own children are still searched, so nested objects of one
            // name are all found.
            void Walk(Transform parent)
            {
                for (int i = 0; i < parent.childCount; i++)
                {
                    Transform child = parent.GetChild(i);
                    if (!child.gameObject.activeSelf) continue;
                    if (child.gameObject.name == name) found.Add(child);
                    Walk(child);
                }
            }
            // With neither a start object nor a root there is nothing to walk, and the list comes
            // back empty.
            if (from != null || Root != null) Walk(from ?? Root);
            return found;
        }

        /// <summary>
        /// Reads the first active Text under the first object of that name. If either is missing,
        /// indexing the empty list throws ArgumentOutOfRangeException.
        /// </summary>
        internal static NativeBitmapText Label(Transform from, string name) => Named("Text", Named(name, from)[0])[0].GetComponent<NativeBitmapText>();

        /// <summary>
        /// For example, the Level block gives its caption, number and timer, in that order.
        /// </summary>
        internal static string[] Texts(Transform from) => Named("Text", from).Select(text => text.GetComponent<NativeBitmapText>().Value).ToArray();

        public void Dispose() { UnityEngine.Object.Destroy(Loader); }
    }
}
