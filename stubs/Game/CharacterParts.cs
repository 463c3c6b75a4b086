// Stand-in for the game's character components (global namespace): animations and IK, ragdoll,
// grabbing, input, items and afflictions, running the methods the plug-in patches each frame.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;
using Zorro.Core;

public class CharacterAnimations : MonoBehaviour
{
    private static readonly int IdleHash = Animator.StringToHash("Idle");

    /// <summary>The animator's Idle value while an item is held.</summary>
    public int holdingItemIdleIndex = 1;

    private Character character;

    private void Awake()
    {
        character = GetComponent<Character>();
    }

    /// <summary>Writes the idle pose, then sets up the arm IK for the held item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (character.refs.animator != null)
            character.refs.animator.SetFloat(IdleHash, character.data.currentItem != null ? holdingItemIdleIndex : 0f);
        HandleIK();
        ConfigureIK();
    }

    /// <summary>The rig and both arms follow the hand targets only while an item is held.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleIK()
    {
        if (character.refs.ikRight == null) return;
        float weight = character.data.currentItem != null ? 1f : 0f;
        character.refs.ikRig.weight = weight;
        character.refs.ikRight.weight = weight;
        character.refs.ikLeft.weight = weight;
    }

    /// <summary>Puts the hand targets on the held item's grip points.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ConfigureIK()
    {
        CharacterRefs refs = character.refs;
        Item item = character.data.currentItem;
        if (refs.IKHandTargetLeft == null || item == null) return;
        refs.IKHandTargetRight.SetPositionAndRotation(refs.items.GetItemPosRight(item), refs.items.GetItemRotRight(item));
        refs.IKHandTargetLeft.SetPositionAndRotation(refs.items.GetItemPosLeft(item), refs.items.GetItemRotLeft(item));
    }
}

public class CharacterRagdoll : MonoBehaviour
{
    public List<Bodypart> partList = new List<Bodypart>();
    public List<Collider> colliderList = new List<Collider>();

    private Character character;

    private void Awake()
    {
        character = GetComponent<Character>();
    }

    private void LateUpdate()
    {
        SaveAdditionalTransformPositions();
    }

    /// <summary>Places the item transform at the held item's hold point, facing its forward in look space.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SaveAdditionalTransformPositions()
    {
        CharacterRefs refs = character.refs;
        Item item = character.data.currentItem;
        if (item == null || refs.animationItemTransform == null || refs.animationLookTransform == null) return;
        CharacterData data = character.data;
        Vector3 forward = data.lookDirection * item.defaultForward.z + data.lookDirection_Right * item.defaultForward.x
            + data.lookDirection_Up * item.defaultForward.y;
        refs.animationItemTransform.SetPositionAndRotation(
            refs.animationLookTransform.TransformPoint(item.defaultPos), Quaternion.LookRotation(forward));
    }
}

public class CharacterGrabbing : MonoBehaviour
{
    /// <summary>A reach counts for this long after it was pressed (or held by setting sincePressReach).</summary>
    private const float ReachWindow = 0.2f;
    private const float ReachDistance = 4f;
    private const float PullUpForce = 30f;

    /// <summary>The character this one helped up in its last reach, or null.</summary>
    public Character helpedCharacter;

    private Character character;

    private void Awake()
    {
        character = GetComponent<Character>();
    }

    /// <summary>A climber below a standing, living helper can be helped up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool TargetCanBeHelped(Character target, Character helper)
    {
        if (target == null || helper == null || target == helper) return false;
        return !target.data.dead && !helper.data.dead && target.data.isClimbing && helper.data.isGrounded
            && target.Center.y < helper.Center.y;
    }

    /// <summary>While the local character reaches, the nearest character that can be helped is pulled toward its hand.</summary>
    private void Update()
    {
        helpedCharacter = null;
        if (!character.IsLocal || character.data.dead || character.data.sincePressReach > ReachWindow
            || character.data.currentItem != null) return;
        Bodypart hand = character.GetBodypart(BodypartType.Hand_R);
        Vector3 reachFrom = hand != null ? hand.transform.position : character.Center;
        float best = ReachDistance * ReachDistance;
        foreach (Character other in Character.AllCharacters)
        {
            if (other == null || other == character) continue;
            float distance = (other.Center - reachFrom).sqrMagnitude;
            if (distance > best || !TargetCanBeHelped(other, character)) continue;
            best = distance;
            helpedCharacter = other;
        }

        if (helpedCharacter != null) helpedCharacter.DragTowards(reachFrom, PullUpForce);
    }
}

public class CharacterInput : MonoBehaviour
{
    /// <summary>The game's interact action, bound to <c>&lt;Keyboard&gt;/e</c> by the world builder.</summary>
    public static InputAction action_interact;

    public bool scrollForwardIsPressed;
    public bool scrollBackwardIsPressed;
    public float scrollInput;
}

public class CharacterItems : MonoBehaviour
{
    private const string RightHandPoint = "Hand_R";
    private const string LeftHandPoint = "Hand_L";

    /// <summary>The inventory: EquipSlot takes the item from here.</summary>
    public List<Item> slots = new List<Item>();

    private Character character;

    private void Awake()
    {
        character = GetComponent<Character>();
    }

    /// <summary>None puts the held item away; a slot number holds that slot's item (null when empty).</summary>
    public void EquipSlot(Optionable<byte> slotID)
    {
        character.data.currentItem = slotID.IsSome && slotID.Value < slots.Count ? slots[slotID.Value] : null;
    }

    public Vector3 GetItemPosRight(Item item) => GripPosition(item, RightHandPoint);

    public Vector3 GetItemPosLeft(Item item) => GripPosition(item, LeftHandPoint);

    public Quaternion GetItemRotRight(Item item) => GripRotation(item, RightHandPoint);

    public Quaternion GetItemRotLeft(Item item) => GripRotation(item, LeftHandPoint);

    /// <summary>The item's hand point, carried from the item's own space into the item transform's.</summary>
    private Vector3 GripPosition(Item item, string point)
    {
        Transform holder = character.refs.animationItemTransform;
        Transform hand = HandPoint(item, point);
        return holder.TransformPoint(hand != null ? item.transform.InverseTransformPoint(hand.position) : Vector3.zero);
    }

    private Quaternion GripRotation(Item item, string point)
    {
        Transform holder = character.refs.animationItemTransform;
        Transform hand = HandPoint(item, point);
        return hand != null ? holder.rotation * (Quaternion.Inverse(item.transform.rotation) * hand.rotation) : holder.rotation;
    }

    private static Transform HandPoint(Item item, string point)
    {
        foreach (Transform t in item.GetComponentsInChildren<Transform>(true))
            if (t.name == point) return t;
        return null;
    }
}

public class CharacterAfflictions : MonoBehaviour
{
    public enum STATUSTYPE
    {
        Web,
        Spores
    }

    private readonly float[] currentStatuses = new float[Enum.GetValues(typeof(STATUSTYPE)).Length];

    public float GetCurrentStatus(STATUSTYPE statusType) => currentStatuses[(int)statusType];

    /// <summary>Lowers a status, never below zero.</summary>
    public void SubtractStatus(STATUSTYPE statusType, float amount, bool fromRPC = false, bool decreasedNaturally = false)
    {
        currentStatuses[(int)statusType] = Mathf.Max(currentStatuses[(int)statusType] - amount, 0f);
    }

    /// <summary>Raises a status (host side: webbed, spored, ...).</summary>
    public void AddStatus(STATUSTYPE statusType, float amount)
    {
        currentStatuses[(int)statusType] = Mathf.Max(currentStatuses[(int)statusType] + amount, 0f);
    }
}
