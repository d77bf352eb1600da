// Stand-in for the game's status and affliction classes: plain values and lists. Not the game.
using System.Collections.Generic;
using Peak.Afflictions;
using UnityEngine;

public class CharacterAfflictions : MonoBehaviour
{
    // Order follows the plug-in's own StatusKind (0..14).
    public enum STATUSTYPE
    {
        Injury, Hunger, Cold, Poison, Crab, Curse, Drowsy, Weight,
        Hot, Thorns, Spores, Web, Arrow, Petrify, FlyTrap
    }

    public const int StatusCount = 15;
    // One carry-weight point is this much Weight status.
    public const float WeightPerPoint = 0.025f;

    public Character character;
    public float[] currentStatuses = new float[StatusCount];
    public List<Affliction> afflictionList = new List<Affliction>();

    private void Awake()
    {
        if (character == null) character = GetComponent<Character>();
    }

    // Advances each affliction's clock and drops those past their total time.
    private void Update()
    {
        for (int i = afflictionList.Count - 1; i >= 0; i--)
        {
            Affliction a = afflictionList[i];
            a.timeElapsed += Time.deltaTime;
            if (a.timeElapsed >= a.totalTime) afflictionList.RemoveAt(i);
        }
    }

    public bool AddStatus(STATUSTYPE statusType, float amount, bool fromRPC = false, bool playEffects = true,
        bool notify = true, bool fromInteraction = false, bool ignoreLimit = false)
    {
        int i = (int)statusType;
        currentStatuses[i] = Mathf.Clamp01(currentStatuses[i] + amount);
        return true;
    }

    public void SubtractStatus(STATUSTYPE statusType, float amount, bool fromRPC = false, bool notify = false)
    {
        int i = (int)statusType;
        currentStatuses[i] = Mathf.Max(0f, currentStatuses[i] - amount);
    }

    public float GetCurrentStatus(STATUSTYPE statusType)
    {
        return currentStatuses[(int)statusType];
    }

    public void SetStatus(STATUSTYPE statusType, float amount, bool notify = true)
    {
        currentStatuses[(int)statusType] = Mathf.Clamp01(amount);
    }

    public bool HasAfflictionType(Affliction.AfflictionType type, out Affliction affliction)
    {
        for (int i = 0; i < afflictionList.Count; i++)
        {
            if (afflictionList[i].GetAfflictionType() == type)
            {
                affliction = afflictionList[i];
                return true;
            }
        }
        affliction = null;
        return false;
    }

    public void AddAffliction(Affliction affliction, bool fromRPC = false)
    {
        if (affliction == null) return;
        affliction.character = character;
        afflictionList.Add(affliction);
    }

    public void RemoveAffliction(Affliction.AfflictionType type)
    {
        afflictionList.RemoveAll(a => a.GetAfflictionType() == type);
    }

    // Weight status = carried weight points (hand slots, backpack slot, slot 250, backpack contents) * 0.025.
    public void UpdateWeight()
    {
        Player p = character != null ? character.player : null;
        int points = 0;
        if (p != null)
        {
            if (p.itemSlots != null)
                for (int i = 0; i < p.itemSlots.Length; i++) points += WeightOf(p.itemSlots[i]);
            points += WeightOf(p.backpackSlot);
            points += WeightOf(p.tempFullSlot);
            BackpackData bp;
            if (p.backpackSlot != null && !p.backpackSlot.IsEmpty() && p.backpackSlot.data != null
                && p.backpackSlot.data.TryGetDataEntry(DataEntryKey.BackpackData, out bp) && bp != null && bp.itemSlots != null)
                for (int i = 0; i < bp.itemSlots.Length; i++) points += WeightOf(bp.itemSlots[i]);
        }
        if (character != null && character.data != null && character.data.currentStickyItem != null)
            points += character.data.currentStickyItem.addWeightToStuckPlayer;
        SetStatus(STATUSTYPE.Weight, points * WeightPerPoint, false);
    }

    private static int WeightOf(ItemSlot s)
    {
        return s != null && !s.IsEmpty() && s.prefab != null ? s.prefab.CarryWeight : 0;
    }
}

namespace Peak.Afflictions
{
    public class Affliction
    {
        public enum AfflictionType
        {
            Weightless = 1,
            Invincibility = 16
        }

        public float totalTime;
        public float timeElapsed;
        public Character character;
        protected AfflictionType type;

        public virtual AfflictionType GetAfflictionType()
        {
            return type;
        }

        public static Affliction CreateBlankAffliction(AfflictionType afflictionType)
        {
            if (afflictionType == AfflictionType.Invincibility) return new Affliction_Invincibility();
            return new Affliction { type = afflictionType };
        }
    }

    public class Affliction_Invincibility : Affliction
    {
        public Affliction_Invincibility()
        {
            type = AfflictionType.Invincibility;
        }
    }
}
