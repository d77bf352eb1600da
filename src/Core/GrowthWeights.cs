/*
 * Holds editable relative weights for random level-up draws. There is one dictionary per side,
 * mapping each passive to a weight, plus single floats for the attribute, item and skill
 * categories. The static constructor fills both dictionaries once from the default functions, so
 * every passive has an entry before any code reads them. Entries and fields stay writable, so
 * later code can replace any default.
 */
using System;
using System.Collections.Generic;

namespace PeakMode.Core
{
    /// <summary>
    /// Relative weights for random level-up draws. Higher number = more likely to appear.
    /// </summary>
    public static class GrowthWeights
    {
        /// <summary>Per survivor passive (tiered).</summary>
        public static readonly Dictionary<SurvivorPassive, float> SurvivorPassive = new();

        /// <summary>Per hunter passive (tiered).</summary>
        public static readonly Dictionary<HunterPassive, float> HunterPassive = new();

        // Category weights.
        public static float AttributeOption1 = 1f;
        public static float AttributeOption2 = 1f;
        /// <summary>
        /// ItemStrengthen and ItemCharge add up to 100, as do SkillUpgrade and SkillAdvance, so
        /// each pair reads as percentage shares of one choice.
        /// </summary>
        public static float ItemStrengthen = 85f;
        public static float ItemCharge = 15f;
        public static float ItemImprove = 20f;
        public static float SkillUpgrade = 85f;
        public static float SkillAdvance = 15f;

        /// <summary>
        /// Field initializers run before this body, so both dictionaries already exist when it
        /// fills them.
        /// </summary>
        static GrowthWeights()
        {
            // Enum.GetValues yields each declared passive, so a newly added enum member gets a
            // weight automatically, falling to 1 through the default arm.
            foreach (SurvivorPassive p in (SurvivorPassive[])Enum.GetValues(typeof(SurvivorPassive)))
            {
                // Here SurvivorPassive names the dictionary field, which shares its name with the
                // enum type. That is why the default functions spell the enum out in full. The
                // indexer assignment overwrites rather than throwing on a repeated key.
                SurvivorPassive[p] = DefaultSurvivorWeight(p);
            }
            foreach (HunterPassive p in (HunterPassive[])Enum.GetValues(typeof(HunterPassive)))
            {
                // As a relative weight, HungryWolf at 0.2 is one fifth as likely as any untiered
                // hunter passive at 1.
                HunterPassive[p] = DefaultHunterWeight(p);
            }
        }

        // Tiered; untiered entries default to 1.
        public static float DefaultSurvivorWeight(SurvivorPassive p) => p switch
        {
            PeakMode.Core.SurvivorPassive.Flee => 0.2f,
            PeakMode.Core.SurvivorPassive.Veteran => 0.45f,
            PeakMode.Core.SurvivorPassive.Medic => 0.5f,
            PeakMode.Core.SurvivorPassive.Leader => 0.6f,
            PeakMode.Core.SurvivorPassive.Loner or PeakMode.Core.SurvivorPassive.LightLoad
                or PeakMode.Core.SurvivorPassive.Stress => 0.7f,
            PeakMode.Core.SurvivorPassive.HairTrigger => 0.8f,
            PeakMode.Core.SurvivorPassive.Companionship or PeakMode.Core.SurvivorPassive.Unity
                or PeakMode.Core.SurvivorPassive.Defiance or PeakMode.Core.SurvivorPassive.Flinch => 0.85f,
            PeakMode.Core.SurvivorPassive.Alert or PeakMode.Core.SurvivorPassive.EagleEye
                or PeakMode.Core.SurvivorPassive.Lightfoot => 0.9f,
            PeakMode.Core.SurvivorPassive.Treasure => 0.95f,
            PeakMode.Core.SurvivorPassive.Elixir or PeakMode.Core.SurvivorPassive.Regen => 1f,
            _ => 1f,
        };

        // Design tiering where it applies; untiered entries default to 1.
        public static float DefaultHunterWeight(HunterPassive p) => p switch
        {
            PeakMode.Core.HunterPassive.Veteran => 0.45f,
            PeakMode.Core.HunterPassive.GrievousWound => 0.65f,
            PeakMode.Core.HunterPassive.HungryWolf => 0.2f,
            PeakMode.Core.HunterPassive.Greed => 0.7f,
            PeakMode.Core.HunterPassive.Bloodthirst => 0.8f,
            PeakMode.Core.HunterPassive.Agility => 0.95f,
            PeakMode.Core.HunterPassive.Precision or PeakMode.Core.HunterPassive.Silence
                or PeakMode.Core.HunterPassive.Cripple => 0.85f,
            PeakMode.Core.HunterPassive.Chase
                or PeakMode.Core.HunterPassive.Brutality or PeakMode.Core.HunterPassive.Wrath or PeakMode.Core.HunterPassive.Pressure
                or PeakMode.Core.HunterPassive.Rot or PeakMode.Core.HunterPassive.Curse => 0.9f,
            _ => 1f,
        };
    }
}
