// Stand-in for the game's player character (global namespace): Character with its data, refs and
// body parts, and the actions the plug-in calls, each with a small real effect on the character's state.
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Animations.Rigging;

public class Character : MonoBehaviour
{
    /// <summary>Seconds for the ragdoll control to go from none to full.</summary>
    private const float RagdollControlRate = 2f;
    /// <summary>A ground probe reaches this far below the hip's height above the feet.</summary>
    private const float GroundProbeSlack = 0.15f;
    private const float OutOfStaminaLevel = 0.005f;

    private static readonly System.Random Chance = new System.Random();

    public static Character localCharacter;
    public static List<Character> AllCharacters = new List<Character>();

    public CharacterData data = new CharacterData();
    public CharacterRefs refs = new CharacterRefs();
    public CharacterInput input;
    public bool isBot;

    public PhotonView photonView => refs.view;

    /// <summary>True for the character this client plays.</summary>
    public bool IsLocal => localCharacter == this;

    /// <summary>The middle of the body: the torso part, or a metre above the feet without one.</summary>
    public Vector3 Center
    {
        get
        {
            Bodypart torso = GetBodypart(BodypartType.Torso);
            return torso != null ? torso.transform.position : transform.position + Vector3.up;
        }
    }

    public Bodypart GetBodypart(BodypartType type)
    {
        if (refs.ragdoll == null) return null;
        foreach (Bodypart part in refs.ragdoll.partList)
            if (part != null && part.partType == type) return part;
        return null;
    }

    /// <summary>Force as an acceleration over one physics step, scaled by a multiplier drawn between the two bounds.</summary>
    public void AddForce(Vector3 force, float minRandomMultiplier = 1f, float maxRandomMultiplier = 1f)
    {
        float multiplier = minRandomMultiplier + (float)Chance.NextDouble() * (maxRandomMultiplier - minRandomMultiplier);
        data.avarageVelocity += force * multiplier * Time.fixedDeltaTime;
    }

    /// <summary>Accelerates the character toward a point by the given force over one physics step.</summary>
    public void DragTowards(Vector3 target, float force)
    {
        data.avarageVelocity += (target - Center).normalized * force * Time.fixedDeltaTime;
    }

    /// <summary>Starts a fall of the given length (a longer fall under way is kept); the local camera shakes.</summary>
    public void Fall(float seconds, float screenShake = 0f)
    {
        data.fallSeconds = Mathf.Max(data.fallSeconds, seconds);
        data.currentRagdollControll = 0f;
        if (IsLocal && screenShake > 0f && GamefeelHandler.instance != null) GamefeelHandler.instance.AddShake(screenShake);
    }

    [PunRPC]
    public void RPCA_UnFall()
    {
        data.fallSeconds = 0f;
    }

    /// <summary>Spends stamina: bonus stamina first when allowed, then the normal bar, neither below zero.</summary>
    public void UseStamina(float usage, bool useBonusStamina = false, bool fromRPC = false)
    {
        if (useBonusStamina)
        {
            float fromBonus = Mathf.Min(usage, data.extraStamina);
            data.extraStamina -= fromBonus;
            usage -= fromBonus;
        }

        data.currentStamina = Mathf.Max(data.currentStamina - usage, 0f);
    }

    public float GetTotalStamina() => data.currentStamina + data.extraStamina;

    public bool OutOfStamina() => GetTotalStamina() < OutOfStaminaLevel;

    public void ClampSinceGrounded(float maxValue)
    {
        data.sinceGrounded = Mathf.Min(data.sinceGrounded, maxValue);
    }

    /// <summary>False while dead, passed out, falling or while a game window blocks input.</summary>
    public bool CanDoInput()
    {
        if (data.dead || data.passedOut || data.fullyPassedOut || data.fallSeconds > 0f) return false;
        return GUIManager.instance == null || !GUIManager.instance.windowBlockingInput;
    }

    public bool IsStuck() => data.isStuck;

    public void UnStick()
    {
        data.isStuck = false;
    }

    private void Awake()
    {
        AllCharacters.Add(this);
    }

    private void OnDestroy()
    {
        AllCharacters.Remove(this);
        if (ReferenceEquals(localCharacter, this)) localCharacter = null;
    }

    private void Update()
    {
        float deltaTime = Time.deltaTime;
        UpdateLook();
        data.isGrounded = !data.isClimbing && ProbeGround();
        data.sinceGrounded = data.isGrounded ? 0f : data.sinceGrounded + deltaTime;
        data.sincePressReach += deltaTime;
        if (data.fallSeconds > 0f) data.fallSeconds = Mathf.Max(data.fallSeconds - deltaTime, 0f);
        data.currentRagdollControll = Mathf.MoveTowards(data.currentRagdollControll,
            data.GetTargetRagdollControll(), deltaTime * RagdollControlRate);
        data.outOfStaminaClimbingFor = data.isClimbing && OutOfStamina() ? data.outOfStaminaClimbingFor + deltaTime : 0f;
    }

    /// <summary>Derives the flat, right and up look vectors and turns the body and look transform to the look.</summary>
    private void UpdateLook()
    {
        if (data.lookDirection.sqrMagnitude < Mathf.Epsilon) return;
        data.lookDirection = data.lookDirection.normalized;
        Vector3 flat = new Vector3(data.lookDirection.x, 0f, data.lookDirection.z);
        if (flat.sqrMagnitude > Mathf.Epsilon)
        {
            data.lookDirection_Flat = flat.normalized;
            transform.rotation = Quaternion.LookRotation(data.lookDirection_Flat);
        }

        data.lookDirection_Right = Vector3.Cross(Vector3.up, data.lookDirection_Flat).normalized;
        data.lookDirection_Up = Vector3.Cross(data.lookDirection, data.lookDirection_Right).normalized;
        if (refs.animationLookTransform != null)
            refs.animationLookTransform.rotation = Quaternion.LookRotation(data.lookDirection, data.lookDirection_Up);
    }

    /// <summary>Terrain straight below the hip, within the hip's height above the feet.</summary>
    private bool ProbeGround()
    {
        Bodypart hip = GetBodypart(BodypartType.Hip);
        if (hip == null) return false;
        Vector3 from = hip.transform.position;
        float reach = Vector3.Dot(from - transform.position, Vector3.up) + GroundProbeSlack;
        return Physics.Raycast(from, Vector3.down, reach, (int)HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap));
    }
}

/// <summary>The character's state, as the game keeps it.</summary>
[Serializable]
public class CharacterData
{
    public bool dead;
    public bool passedOut;
    public bool fullyPassedOut;
    public bool isGrounded;
    public bool isClimbing;
    public bool isStuck;
    public Item currentItem;
    /// <summary>The character's velocity: forces change it, the host may set it.</summary>
    public Vector3 avarageVelocity;
    public Vector3 lookDirection = Vector3.forward;
    public Vector3 lookDirection_Flat = Vector3.forward;
    public Vector3 lookDirection_Right = Vector3.right;
    public Vector3 lookDirection_Up = Vector3.up;
    public float sinceGrounded;
    public float fallSeconds;
    public float sincePressReach = float.MaxValue;
    public float outOfStaminaClimbingFor;
    public float currentStamina = 1f;
    public float extraStamina;
    public float currentRagdollControll = 1f;

    public bool isClimbingAnything => isClimbing;

    /// <summary>No control while dead, passed out or falling; full control otherwise.</summary>
    public float GetTargetRagdollControll() => dead || passedOut || fullyPassedOut || fallSeconds > 0f ? 0f : 1f;
}

/// <summary>The character's parts and components, as the game wires them.</summary>
[Serializable]
public class CharacterRefs
{
    public PhotonView view;
    public CharacterRagdoll ragdoll;
    public CharacterItems items;
    public CharacterAfflictions afflictions;
    public SkinnedMeshRenderer mainRenderer;
    public Animator animator;
    public Rig ikRig;
    public TwoBoneIKConstraint ikRight;
    public TwoBoneIKConstraint ikLeft;
    public Transform animationLookTransform;
    public Transform animationItemTransform;
    public Transform IKHandTargetLeft;
    public Transform IKHandTargetRight;
}

public enum BodypartType
{
    Hip,
    Spine,
    Torso,
    Head,
    Hand_L,
    Hand_R
}

public class Bodypart : MonoBehaviour
{
    public BodypartType partType;
}
