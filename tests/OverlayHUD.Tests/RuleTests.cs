/*
 * Checks the HUD's pure helper classes with fixed numbers, one test per group of rules: layout
 * sizing and easing, screen fitting, alert text and placement, alert opacity and lifetime, name
 * tables, display options and lifting strength. None of these tests touches the engine or
 * Plugin.State, so each one builds its own objects. Text widths come from TenPerChar, so every
 * fitted width can be worked out by hand.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace OverlayHUD.Tests
{
    /// <summary>
    /// The rules that the jobs rest on, each group through its own branches.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Ten units per UTF-16 char, so "ABC..." measures 60 and "VASE" measures 40.
        /// </summary>
        static readonly Func<string, float> TenPerChar = text => text.Length * 10f;

        [Fact]
        public void LayoutSizesCardsGridsAndRows()
        {
            // A 140 by 70 item in a 70 box scales by .5, while a zero first size returns the box
            // size, 70.
            Assert.Equal(.5f, NativeHudLayout.ContainScale(140f, 70f, 70f));
            Assert.Equal(70f, NativeHudLayout.ContainScale(0f, .5f, 70f));
            // Four columns give 310 and none give 0; Width with true adds 20 to the four-column
            // grid.
            Assert.Equal(310f, NativeHudLayout.GridWidth(4));
            Assert.Equal(0f, NativeHudLayout.GridWidth(0));
            Assert.Equal(330f, NativeHudLayout.Width(true, 4));
            // The row pitch is 70 + 32 for a 70 card with the flag set, and 35 + 7 for a 35 card
            // without it.
            Assert.Equal(102f, NativeHudLayout.MonsterRowPitch(70f, true));
            Assert.Equal(42f, NativeHudLayout.MonsterRowPitch(35f, false));
            Assert.Equal(90f, NativeHudLayout.TextBaseline(100f, -26f, 6f, 1f));
        }

        [Fact]
        public void LayoutEasesBandsHealthAndTimesCooldowns()
        {
            // Inputs outside 0..1 clamp to the ends. With control points on the diagonal, (1/3,
            // 1/3) and (2/3, 2/3), the curve returns its input: .5 gives .5.
            Assert.Equal(0f, NativeHudLayout.Ease(-1f, .2f, .7f, .25f, 1f));
            Assert.Equal(1f, NativeHudLayout.Ease(2f, .2f, .7f, .25f, 1f));
            Assert.Equal(.5f, NativeHudLayout.Ease(.5f, 1f / 3f, 1f / 3f, 2f / 3f, 2f / 3f), 3);
            // .6 is still band 2 while .61 is band 3, and NaN falls into the top band, 3.
            Assert.Equal(new[] { 0, 1, 2, 3, 3 }, Array.ConvertAll(new[] { .1f, .3f, .6f, .61f, float.NaN }, NativeHudLayout.HealthBand));
            // (15 - 10) / 20 = .25; a time past the duration clamps to 1, and one before the start
            // clamps to 0.
            Assert.Equal(.25f, NativeHudLayout.CooldownFraction(10d, 15d, 20d));
            Assert.Equal(1f, NativeHudLayout.CooldownFraction(10d, 40d, 20d));
            Assert.Equal(0f, NativeHudLayout.CooldownFraction(10d, 5d, 20d));
            // Zero duration, a NaN start, and a span whose difference overflows to infinity all
            // give 0, not 1 or NaN.
            Assert.Equal(0f, NativeHudLayout.CooldownFraction(10d, 15d, 0d));
            Assert.Equal(0f, NativeHudLayout.CooldownFraction(double.NaN, 15d, 20d));
            Assert.Equal(0f, NativeHudLayout.CooldownFraction(-double.MaxValue, double.MaxValue, 20d));
        }

        [Fact]
        public void LayoutFitsThePanelOnScreen()
        {
            // A 1440-wide screen scales 1 down to .75, which matches 1440/1920; a 2560-wide screen
            // leaves 2 unchanged.
            Assert.Equal(.75f, NativeHudLayout.ViewportScale(1f, 1440, 1080));
            Assert.Equal(2f, NativeHudLayout.ViewportScale(2f, 2560, 1080));
            // A panel too wide (1960) or too tall (2120) for 1920×1080 shrinks. The result never
            // drops below .01, even for a 100000-wide panel on a screen 1 wide.
            Assert.Equal(.96f, NativeHudLayout.FitScale(1f, 1920, 1080, 1960f, 100f), 4);
            Assert.Equal(.5f, NativeHudLayout.FitScale(1f, 1920, 1080, 100f, 2120f), 4);
            Assert.Equal(.01f, NativeHudLayout.FitScale(1f, 1, 1080, 100000f, 100f));
            // For a 400 panel on a 1280 screen, the offset is held within 640 - 200 - 20 = 420
            // either way. A panel wider than the screen is centred at 0.
            Assert.Equal(420f, NativeHudLayout.ClampX(500f, 1280f, 400f));
            Assert.Equal(-420f, NativeHudLayout.ClampX(-500f, 1280f, 400f));
            Assert.Equal(0f, NativeHudLayout.ClampX(100f, 300f, 400f));
            // Vertically, 500 is pulled to 460 for a 600 panel on 1080, and a 200 panel on a 100
            // screen gives 20.
            Assert.Equal(460f, NativeHudLayout.ClampY(500f, 1080f, 600f));
            Assert.Equal(20f, NativeHudLayout.ClampY(100f, 100f, 200f));
        }

        [Fact]
        public void AlertFitTextCutsWithAnEllipsis()
        {
            // At 80 the text fits unchanged. At 60, three chars plus "..." fill the width exactly.
            // At 20 even "..." (30) does not fit, so the result is empty.
            Assert.Equal("ABCDEFGH", NativeAlertLayout.FitText("ABCDEFGH", 80f, TenPerChar));
            Assert.Equal("ABC...", NativeAlertLayout.FitText("ABCDEFGH", 60f, TenPerChar));
            Assert.Equal("", NativeAlertLayout.FitText("ABCDEFGH", 20f, TenPerChar));
            // "ab\uD83D..." would fit in 60, but it splits the surrogate pair.
            Assert.Equal("ab...", NativeAlertLayout.FitText("ab\uD83D\uDE00cdef", 60f, TenPerChar));
        }

        [Fact]
        public void AlertLineUppercasesAndSharesTheItemColumn()
        {
            // All three texts are upper-cased, and a width of 1000 leaves them uncut.
            NativeAlertLayout.Line line = NativeAlertLayout.BuildLine("alice", "destroyed", "vase", 1000f, TenPerChar);
            Assert.Equal(("ALICE", "DESTROYED", "VASE"), (line.Player, line.Action, line.Item));
            // Fixed width 18 * 2 + (26 + 10) + 16 = 88, then the three texts.
            Assert.Equal(88f + 50f + 90f + 40f, line.Width);
            // Each text starts 8 after the previous one ends: 54 + 50 + 8 = 112, then 112 + 90 + 8
            // = 210.
            Assert.Equal((54f, 112f, 210f), (line.PlayerX, line.ActionX, line.ItemX));
            // 300 leaves a 122 item column: the player keeps at least half of it, the item the rest.
            line = NativeAlertLayout.BuildLine("alexandra", "destroyed", "golden vase", 300f, TenPerChar);
            // Both cut texts are 60 wide, so the line is 88 + 60 + 90 + 60 = 298, within the 300
            // allowed.
            Assert.Equal(("ALE...", "GOL..."), (line.Player, line.Item));
            Assert.Equal(298f, line.Width);
        }

        [Fact]
        public void AlertPlacementGoesAboveUnlessOnlyBelowFits()
        {
            // Above the panel: x = 440 + 200 - 150 = 490 centres the 300 alert on the 400 panel,
            // and y = 200 - 37 - 14 = 149 leaves a 14 gap.
            NativeAlertLayout.Placement above = NativeAlertLayout.Place(300f, 1280f, 720f, 440f, 200f, 400f, 180f, 1f);
            Assert.Equal((490f, 149f, 300f, 37f, false), (above.X, above.Y, above.Width, above.Height, above.Below));
            NativeAlertLayout.Placement below = NativeAlertLayout.Place(300f, 1280f, 720f, -100f, 20f, 400f, 180f, .5f);
            // 20 + 180 + 14, moved 3 nearer the panel at half opacity; x is clamped to the margin.
            Assert.Equal((2f, 211f, true), (below.X, below.Y, below.Below));
            // A 2000-wide alert is cut to the 1280 screen less a 2 margin on each side, which
            // gives 1276.
            Assert.Equal(1276f, NativeAlertLayout.Place(2000f, 1280f, 720f, 0f, 200f, 400f, 180f, 1f).Width);
        }

        [Fact]
        public void AlertOpacityFadesInAndOutBySixSeconds()
        {
            // An alert that is not fading stays at 1 whatever its age. A fading one rises from 0
            // to 1 within its first second, is partly faded at 5.875, and reaches 0 at 6.
            Assert.Equal(1f, NativeAlertLayout.Opacity(100d, false));
            Assert.Equal(0f, NativeAlertLayout.Opacity(0d, true));
            Assert.Equal(1f, NativeAlertLayout.Opacity(1d, true));
            Assert.InRange(NativeAlertLayout.Opacity(5.875d, true), .01f, .99f);
            Assert.Equal(0f, NativeAlertLayout.Opacity(6d, true));
        }

        [Fact]
        public void NameTablesRefuseUnusableLoads()
        {
            // ru and en tables are accepted and de is refused. A null table also fails, as does
            // one whose only entries are a key without a known prefix, a blank value, or a value
            // equal to its key. Every refusal keeps the earlier table, as the Gnome! lookup shows.
            var names = new HudNameLocalization();
            Assert.True(names.SetTable("en", Table(("ENEMY.GNOME", "Gnome!"))));
            Assert.False(names.SetTable("de", Table(("ENEMY.GNOME", "Zwerg"))));
            Assert.False(names.SetTable("en", null));
            Assert.False(names.SetTable("en", Table(("GNOME", "Gnome?"), ("ENEMY.TICK", " "), ("ENEMY.HEAD", "ENEMY.HEAD"))));
            Assert.Equal("Gnome!", names.MonsterName("Gnome", "en", true, false));
            // A new load replaces the table rather than merging into it.
            Assert.True(names.SetTable("en", Table(("ENEMY.TICK", "Tick!"))));
            Assert.Equal("Gnome", names.MonsterName("Gnome", "en", true, false));
        }

        [Fact]
        public void NameLookupsTryTheLanguageThenEnglishThenTheBuiltInName()
        {
            var names = new HudNameLocalization();
            names.SetTable("ru", Table(("ENEMY.GNOME", "Гном"), ("STATS.UPGRADE.STRENGTH", "Сила")));
            names.SetTable("en", Table(("ENEMY.GNOME", "Gnome!"), ("ENEMY.TICK", "Tick!")));
            // "Gnomes" also resolves to ENEMY.GNOME. The unknown language de gets the Russian
            // name, and a name missing from ru falls back to English.
            Assert.Equal("Гном", names.MonsterName("Gnomes", "ru", true, false));
            Assert.Equal("Гном", names.MonsterName("Gnome", "de", true, false));
            Assert.Equal("Gnome!", names.MonsterName("Gnome", "en", true, false));
            Assert.Equal("Tick!", names.MonsterName("Tick", "ru", true, false));
            // Names with no entry come back as given, and null gives an empty string. The false
            // third flag or the true fourth flag gives null instead of a name.
            Assert.Equal("Bella", names.MonsterName("Bella", "ru", true, false));
            Assert.Equal("Blob", names.MonsterName("Blob", "ru", true, false));
            Assert.Equal("", names.MonsterName(null, "ru", true, false));
            Assert.Null(names.MonsterName("Gnome", "ru", false, false));
            Assert.Null(names.MonsterName("Gnome", "ru", true, true));
            // Upgrade keys try the table first, then a built-in name (tumbleWings gives Tumble
            // Wings), then the key itself.
            Assert.Equal("Сила", names.UpgradeName("strength", "ru"));
            Assert.Equal("Tumble Wings", names.UpgradeName("tumbleWings", "ru"));
            Assert.Equal("jetpack", names.UpgradeName("jetpack", "ru"));
        }

        [Fact]
        public void NameExportsGroupEachKeyByLanguage()
        {
            var names = new HudNameLocalization();
            names.SetTable("ru", Table(("ENEMY.GNOME", "Гном"), ("STATS.UPGRADE.STRENGTH", "Сила")));
            names.SetTable("en", Table(("ENEMY.GNOME", "Gnome")));
            // Enemy keys and upgrade keys are exported separately, each mapping key, then
            // language, to name.
            Dictionary<string, Dictionary<string, string>> enemies = names.EnemyNames();
            Assert.Equal(new[] { "ENEMY.GNOME" }, enemies.Keys);
            Assert.Equal(("Гном", "Gnome"), (enemies["ENEMY.GNOME"]["ru"], enemies["ENEMY.GNOME"]["en"]));
            Assert.Equal("Сила", Assert.Single(Assert.Single(names.UpgradeNames()).Value).Value);
        }

        [Fact]
        public void OptionsFilterMonstersAndTranslate()
        {
            var options = new NativeHudOptions { OnlyAliveMonsters = true };
            // With OnlyAliveMonsters, a seen dead monster is hidden. A default monster, neither
            // seen nor alive, is still shown until FilterUndetectedMonsters is set.
            Assert.True(options.ShouldDisplayMonster(new NativeHudState.Monster { Alive = true, Seen = true }));
            Assert.False(options.ShouldDisplayMonster(new NativeHudState.Monster { Seen = true }));
            Assert.True(options.ShouldDisplayMonster(new NativeHudState.Monster()));
            options.FilterUndetectedMonsters = true;
            Assert.False(options.ShouldDisplayMonster(new NativeHudState.Monster()));
            // ShowMonsters off hides even an alive monster.
            Assert.False(new NativeHudOptions { ShowMonsters = false }.ShouldDisplayMonster(new NativeHudState.Monster { Alive = true }));
            // en picks the English text; any other language, de included, keeps the Russian one.
            Assert.Equal("LEVEL", new NativeHudOptions { Language = "en" }.Translate("УРОВЕНЬ", "LEVEL"));
            Assert.Equal("УРОВЕНЬ", new NativeHudOptions { Language = "de" }.Translate("УРОВЕНЬ", "LEVEL"));
        }

        [Fact]
        public void AlertLifetimeShowsEachAlertOnceForSixSeconds()
        {
            var lifetime = new NativeAlertLifetime();
            var first = new NativeHudState.DestroyedItemAlert();
            // First shown at 10 and kept through 15.9. At 16, six seconds on, it is dropped, and
            // the same object is not shown again at 17.
            lifetime.Update(first, true, 10d);
            lifetime.Update(first, true, 15.9d);
            Assert.Same(first, lifetime.Current);
            Assert.Equal(10d, lifetime.ShownAt);
            lifetime.Update(first, true, 16d);
            Assert.Null(lifetime.Current);
            lifetime.Update(first, true, 17d);
            Assert.Null(lifetime.Current);
            var second = new NativeHudState.DestroyedItemAlert();
            lifetime.Update(second, true, 18d);
            // Disabling while an alert is shown removes it at once.
            lifetime.Update(second, false, 19d);
            Assert.Null(lifetime.Current);
            // One that arrives while disabled is not shown once enabled.
            var third = new NativeHudState.DestroyedItemAlert();
            lifetime.Update(third, false, 20d);
            lifetime.Update(third, true, 21d);
            Assert.Null(lifetime.Current);
        }

        [Fact]
        public void CanLiftNeedsAKnownStrengthWithinTheUpgradeCount()
        {
            var state = new NativeHudState();
            // An explicit 0 needs no upgrades, while a monster left at its defaults cannot be
            // lifted.
            Assert.True(state.CanLift(new NativeHudState.Monster { RequiredStrength = 0f }));
            Assert.False(state.CanLift(new NativeHudState.Monster()));
            // With three strength upgrades, a need of 3 is met and 3.5 is not; StrengthImpossible
            // refuses even a need of 1.
            state.Upgrades["strength"] = 3;
            Assert.True(state.CanLift(new NativeHudState.Monster { RequiredStrength = 3f }));
            Assert.False(state.CanLift(new NativeHudState.Monster { RequiredStrength = 3.5f }));
            Assert.False(state.CanLift(new NativeHudState.Monster { RequiredStrength = 1f, StrengthImpossible = true }));
        }

        /// <summary>
        /// Yields the pairs lazily in the given order, duplicates included, so SetTable receives
        /// exactly the entries listed.
        /// </summary>
        static IEnumerable<KeyValuePair<string, string>> Table(params (string Key, string Value)[] entries)
        {
            foreach (var (key, value) in entries) yield return new KeyValuePair<string, string>(key, value);
        }
    }
}
