namespace PeakMode.Core
{
    /// <summary>Runtime state machine.</summary>
    public enum Phase { Disabled, Lobby, Voting, HeadStart, Active, Ended }

    /// <summary>The two sides. Survivor is the default.</summary>
    public enum Role { Survivor, Hunter }

    /// <summary>The two sides in a solo game.</summary>
    public enum SoloRole { Survivor, Hunter }

    /// <summary>
    /// None is the zero value, so a fresh or default Outcome means no result yet.
    /// </summary>
    public enum Outcome { None, HunterWin, SurvivorWin }

    /// <summary>Hunter ability kinds.</summary>
    public enum HunterSkill { Teleport, Invisibility, Agility }

    /// <summary>Survivor-usable item kinds.</summary>
    public enum SurvivorItemKind { Blowgun, EnergyDrink, RescueClaw }

    /// <summary>Every time-limited burden we can inflict.</summary>
    public enum StatusKind
    {
        /// <summary>
        /// Values are implicit, counting from 0 in this order. Reordering or inserting shifts every
        /// number after it, so append new kinds at the end.
        /// </summary>
        Injury, Hunger, Cold, Poison, Crab, Curse, Drowsy, Weight,
        Hot, Thorns, Spores, Web, Arrow, Petrify, FlyTrap,
    }

    /// <summary>Small control message kinds.</summary>
    public enum Msg : byte { Vote = 1, Phase = 2, Hunter = 3, Mode = 4, Outcome = 5, DaggerHit = 6, SurvivorSummit = 7, HelloReq = 8, HelloAck = 9, TeleportWarn = 10, Invis = 11, ItemChosen = 12, FreezeStart = 13, Passive = 14, ItemRequest = 15, CampfirePunish = 16, HunterPassive = 17, SurvivorItemState = 18, CampfireXp = 19, UnityBuff = 20, FleeTrigger = 21 }

    /// <summary>Hunter passive set.</summary>
    public enum HunterPassive
    {
        /// <summary>
        /// Numbered from 0 in this order, so append new passives rather than insert. Each new one
        /// also gets a default weight of 1 unless it is tiered.
        /// </summary>
        Bloodthirst,
        Chase,
        GrievousWound,
        Agility,
        Silence,
        Pressure,
        Brutality,
        HungryWolf,
        Wrath,
        Cripple,
        Veteran,
        Greed,
        Curse,
        Precision,
        Rot,
    }

    /// <summary>Survivor passive set.</summary>
    public enum SurvivorPassive { Alert, Loner, Regen, Leader, Treasure, Stress, Elixir, Lightfoot, EagleEye, LightLoad, Unity, Veteran, Flee, Companionship, Medic, Defiance, Flinch, HairTrigger }

    /// <summary>Coarse upgrade-target kind.</summary>
    public enum UpgradeKind { ItemOrSkill, Attribute, Passive }
}
