// Stand-in for the game's character classes: plain fields and the least each method's name says. Not the game.
using System.Collections.Generic;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;

public class Character : MonoBehaviourPun
{
    public static List<Character> AllCharacters = new List<Character>();
    public static Character localCharacter;

    public string characterName;
    public CharacterData data;
    public CharacterRefs refs;
    public CharacterInput input;
    public Player player;

    public bool IsLocal
    {
        get { return photonView != null && photonView.IsMine; }
    }

    public Vector3 Center
    {
        get { return transform.position; }
    }

    // Builds data, refs and the character's components on this GameObject (add a PhotonView first).
    private void Awake()
    {
        if (string.IsNullOrEmpty(characterName)) characterName = name;
        data = new CharacterData(this);
        refs = new CharacterRefs();
        refs.character = this;
        refs.afflictions = Need<CharacterAfflictions>();
        refs.afflictions.character = this;
        refs.climbing = Need<CharacterClimbing>();
        refs.movement = Need<CharacterMovement>();
        refs.items = Need<CharacterItems>();
        refs.items.character = this;
        refs.grabbing = Need<CharacterGrabbing>();
        refs.customization = Need<CharacterCustomization>();
        refs.ragdoll = Need<CharacterRagdoll>();
        input = Need<CharacterInput>();
        if (refs.ragdoll.partList.Count == 0)
        {
            // One body part (hip) with a Rigidbody, as a child object.
            GameObject hip = new GameObject(name + " Hip");
            hip.transform.SetParent(transform, false);
            hip.AddComponent<Rigidbody>();
            refs.ragdoll.partList.Add(hip.AddComponent<Bodypart>());
        }
        if (!AllCharacters.Contains(this)) AllCharacters.Add(this);
        if (IsLocal) localCharacter = this;
    }

    private T Need<T>() where T : Component
    {
        T c = GetComponent<T>();
        return c != null ? c : gameObject.AddComponent<T>();
    }

    private void OnDestroy()
    {
        AllCharacters.Remove(this);
        if (ReferenceEquals(localCharacter, this)) localCharacter = null;
    }

    private void FixedUpdate()
    {
        UpdateVariablesFixed();
    }

    // Per-tick bookkeeping: the grab timer runs on.
    public void UpdateVariablesFixed()
    {
        data.sinceGrabFriend += Time.fixedDeltaTime;
    }

    public bool CanRegenStamina()
    {
        return !data.dead;
    }

    public void AddStamina(float add)
    {
        data.currentStamina = Mathf.Clamp01(data.currentStamina + add);
    }

    public void UseStamina(float usage)
    {
        data.currentStamina = Mathf.Max(0f, data.currentStamina - usage);
    }

    public void AddExtraStamina(float add)
    {
        data.extraStamina = Mathf.Clamp01(data.extraStamina + add);
    }

    public float GetTotalStamina()
    {
        return data.currentStamina + data.extraStamina;
    }

    [PunRPC]
    public void RPCA_Die()
    {
        data.dead = true;
        data.deathCount++;
    }

    public void Revive()
    {
        ReviveCharacter(true);
    }

    public void ReviveCharacter(bool applyStatus)
    {
        data.dead = false;
        data.reviveCount++;
    }

    [PunRPC]
    public void RPCA_ReviveAtPosition(Vector3 position, bool applyStatus, int segmentIndex)
    {
        ReviveCharacter(applyStatus);
        WarpPlayer(position, true);
    }

    public void WarpPlayer(Vector3 position, bool poof)
    {
        transform.position = position;
    }

    // Pushes every ragdoll part; also kept in data.lastForce.
    public void AddForce(Vector3 force, float minRandomMultiplier, float maxRandomMultiplier)
    {
        data.lastForce = force;
        List<Bodypart> parts = refs.ragdoll != null ? refs.ragdoll.partList : null;
        if (parts == null) return;
        for (int i = 0; i < parts.Count; i++)
            if (parts[i] != null) parts[i].AddForce(force, ForceMode.Impulse);
    }
}

// Behind Character.data.
public class CharacterData
{
    public Character character;
    public bool dead;
    public bool isClimbing;
    public bool isInvincible;
    public Item currentItem;
    public float currentStamina = 1f;
    public float extraStamina;
    public float sinceGrabFriend = 10f;
    public Vector3 lookDirection = Vector3.forward;
    public StickyItemComponent currentStickyItem;
    public Character carriedPlayer;
    // Stand-in only: counters and the last force, for the host to read.
    public int deathCount;
    public int reviveCount;
    public Vector3 lastForce;

    public CharacterData(Character character)
    {
        this.character = character;
    }

    public void RecalculateInvincibility()
    {
        Affliction a;
        CharacterAfflictions af = character != null && character.refs != null ? character.refs.afflictions : null;
        isInvincible = af != null && af.HasAfflictionType(Affliction.AfflictionType.Invincibility, out a);
    }
}

// Behind Character.refs.
public class CharacterRefs
{
    public Character character;
    public CharacterAfflictions afflictions;
    public CharacterClimbing climbing;
    public CharacterMovement movement;
    public CharacterItems items;
    public CharacterGrabbing grabbing;
    public CharacterCustomization customization;
    public CharacterRagdoll ragdoll;
}

public class CharacterInput : MonoBehaviour
{
    public Vector2 movementInput;
    public bool jumpIsPressed;
    public bool jumpWasPressed;
    public bool sprintIsPressed;
    public bool usePrimaryIsPressed;
    public bool usePrimaryWasPressed;
    public bool dropIsPressed;
    public bool dropWasPressed;
    public bool dropWasReleased;
    public int sampleCount;

    // The game samples the local character's input every frame.
    private void Update()
    {
        Character c = GetComponent<Character>();
        if (c != null && c.IsLocal) Sample();
    }

    // The host writes the input fields; sampling keeps them as they are.
    public void Sample()
    {
        sampleCount++;
    }
}

public class CharacterClimbing : MonoBehaviour
{
    public float climbSpeedMod = 1f;
    public float maxStaminaUsage = 0.1f;
    public float minStaminaUsage = 0.02f;

    public float GetAngleUsage()
    {
        return maxStaminaUsage;
    }
}

public class CharacterMovement : MonoBehaviour
{
    public float movementModifier = 1f;
    public float jumpImpulse = 10f;
    public float jumpGravity = 1f;
    // Stand-in only: how long the character has been falling, and injury per second of fall.
    public float fallSeconds;
    public float fallDamagePerSecond = 0.1f;
    public float lastFallDamage;

    public float FallTime()
    {
        return fallSeconds;
    }

    public float FallFactor()
    {
        return FallTime() * fallDamagePerSecond;
    }

    // Landing: injury by FallFactor, then the fall is over.
    public void CheckFallDamage()
    {
        float f = FallFactor();
        lastFallDamage = f;
        Character c = GetComponent<Character>();
        if (f > 0f && c != null && c.refs != null && c.refs.afflictions != null)
            c.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, f, false, true, true, false, false);
        fallSeconds = 0f;
    }
}

public class CharacterItems : MonoBehaviour
{
    public Character character;
    public float throwChargeTime = 1f;
    public float delayBeforeThrowCharge = 0.2f;
    // Stand-in only: set true while a climbing spike is being placed.
    public bool usingClimbingSpike;
    private float climbingSpikeTick;

    private void Awake()
    {
        if (character == null) character = GetComponent<Character>();
    }

    public void Update()
    {
        UpdateClimbingSpikeUse();
        DoDropping();
    }

    public void UpdateClimbingSpikeUse()
    {
        climbingSpikeTick = usingClimbingSpike ? climbingSpikeTick + Time.deltaTime : 0f;
    }

    // Drops the held item when drop was pressed.
    public void DoDropping()
    {
        if (character == null || character.input == null || character.data == null) return;
        if (!character.input.dropWasPressed) return;
        Item item = character.data.currentItem;
        if (item == null) return;
        item.holderCharacter = null;
        character.data.currentItem = null;
    }
}

public class CharacterGrabbing : MonoBehaviour
{
    // Stand-in only: what the last Reach found.
    public float lastReachDistance;
    public Character reachTarget;

    public static bool TargetCanBeHelped(Character target, Character helper)
    {
        return target != null && helper != null && target != helper && target.data != null && !target.data.dead;
    }

    // Looks for the nearest helpable character within reach (4 m).
    public void Reach()
    {
        float reach = 4f;
        lastReachDistance = reach;
        reachTarget = null;
        Character me = GetComponent<Character>();
        if (me == null) return;
        float best = float.MaxValue;
        for (int i = 0; i < Character.AllCharacters.Count; i++)
        {
            Character o = Character.AllCharacters[i];
            if (o == null || o == me) continue;
            float d = Vector3.Distance(o.Center, me.Center);
            if (d <= reach && d < best && TargetCanBeHelped(o, me))
            {
                best = d;
                reachTarget = o;
            }
        }
    }
}

public class CharacterCustomization : MonoBehaviour
{
    public bool renderersHidden;

    public void HideAllRenderers()
    {
        SetRenderers(false);
    }

    public void ShowAllRenderers()
    {
        SetRenderers(true);
    }

    private void SetRenderers(bool on)
    {
        renderersHidden = !on;
        Renderer[] rs = GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < rs.Length; i++) rs[i].enabled = on;
    }
}

public class CharacterRagdoll : MonoBehaviour
{
    public List<Bodypart> partList = new List<Bodypart>();
}

public class Bodypart : MonoBehaviour
{
    private Rigidbody rig;

    public Rigidbody Rig
    {
        get
        {
            if (rig == null) rig = GetComponent<Rigidbody>();
            return rig;
        }
    }

    public void AddForce(Vector3 force, ForceMode mode)
    {
        if (Rig != null) Rig.AddForce(force, mode);
    }
}
