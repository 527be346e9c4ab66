using System.Collections.Generic;

namespace OverlayHUD
{
    /// <summary>
    /// What the game's data source reports for the HUD. Property names match the JSON keys it is
    /// filled from, and every time is on the clock that NativeHud.Tick is given.
    /// </summary>
    sealed class NativeHudState
    {
        public bool Hidden { get; set; }
        public bool Visible { get; set; }
        public int Level { get; set; }
        public int MapValue { get; set; }
        public int LostValue { get; set; }
        /// <summary>
        /// A new value marks a new level, which drops every card.
        /// </summary>
        public double StartedAt { get; set; }
        /// <summary>
        /// Counts keyed by NativeHud's upgrade keys, such as "strength".
        /// </summary>
        public Dictionary<string, int> Upgrades { get; set; } = new Dictionary<string, int>();
        public List<Monster> Monsters { get; set; } = new List<Monster>();
        /// <summary>
        /// Each new instance is a new notice; the same instance never shows twice.
        /// </summary>
        public DestroyedItemAlert LastDestroyedItem { get; set; }

        /// <summary>
        /// A new list each call, since the caller removes the monsters it does not show.
        /// </summary>
        internal List<Monster> GetDisplayMonsters(double now) => new List<Monster>(Monsters);

        /// <summary>
        /// The player's strength upgrade count must reach the monster's RequiredStrength. A
        /// monster with no RequiredStrength, or one that is StrengthImpossible, cannot be lifted.
        /// </summary>
        internal bool CanLift(Monster monster)
        {
            Upgrades.TryGetValue("strength", out int strength);
            return monster.RequiredStrength.HasValue && !monster.StrengthImpossible && strength >= monster.RequiredStrength.Value;
        }

        public sealed class Monster
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public bool Seen { get; set; }
            public bool Unknown { get; set; }
            public bool Alive { get; set; }
            public int Count { get; set; }
            public int? Tier { get; set; }
            public float? Health { get; set; }
            public float? MaxHealth { get; set; }
            public float? RequiredStrength { get; set; }
            public bool StrengthImpossible { get; set; }
            public double RespawnAt { get; set; }
            public double RespawnDuration { get; set; }
            /// <summary>
            /// With no cut reported, a time long past, where the cut's pulse is 0 at any clock time.
            /// </summary>
            public double CooldownReducedAt { get; set; } = double.NegativeInfinity;
            public bool PlayerClose { get; set; }
            public bool PlayerVeryClose { get; set; }
        }

        public sealed class DestroyedItemAlert
        {
            public string Player { get; set; }
            public string Item { get; set; }
        }
    }
}
