// Stand-in for the game's interaction, camera and helper types (global namespace): IInteractible, Interaction
// (hover raycast and the interact key), MainCamera, MainCameraMovement, GamefeelHandler and HelperFunctions.
using System.Runtime.CompilerServices;
using UnityEngine;

public interface IInteractible
{
    bool IsInteractible(Character interactor);
    void Interact(Character interactor);
    void HoverEnter();
    void HoverExit();
    Vector3 Center();
    Transform GetTransform();
    string GetInteractionText();
    string GetName();
}

public class Interaction : MonoBehaviour
{
    /// <summary>No override: the reach is <see cref="distance"/>.</summary>
    private const float NoOverride = -1f;

    public static Interaction instance;

    /// <summary>How far the player reaches to interact.</summary>
    public float distance = 2.5f;
    public IInteractible currentHovered;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(instance, this)) instance = null;
    }

    /// <summary>Hovers what the camera looks at and interacts with it when the interact key is pressed.</summary>
    private void Update()
    {
        DoInteractableRaycasts(out IInteractible found);
        if (!IsAlive(found)) found = null;
        if (!ReferenceEquals(found, currentHovered))
        {
            if (IsAlive(currentHovered)) currentHovered.HoverExit();
            currentHovered = found;
            found?.HoverEnter();
        }

        Character local = Character.localCharacter;
        if (currentHovered == null || local == null || !local.CanDoInput() || CharacterInput.action_interact == null
            || !CharacterInput.action_interact.WasPressedThisFrame()) return;
        if (currentHovered.IsInteractible(local)) currentHovered.Interact(local);
    }

    /// <summary>The interactable on the first thing along the camera's forward within reach, or null.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoInteractableRaycasts(out IInteractible interactableResult, float overrideDistance = NoOverride)
    {
        interactableResult = null;
        if (MainCamera.instance == null || Character.localCharacter == null) return;
        Transform view = MainCamera.instance.transform;
        float reach = overrideDistance > 0f ? overrideDistance : distance;
        // Characters are left out: the ray starts inside the player's own head.
        int mask = LayerMask.GetMask("Default", "Item") | HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);
        if (Physics.Raycast(view.position, view.forward, out RaycastHit hit, reach, mask, QueryTriggerInteraction.Collide))
            interactableResult = hit.collider.GetComponentInParent<IInteractible>();
    }

    /// <summary>Unity's null check for an interactable that is a Unity object.</summary>
    internal static bool IsAlive(IInteractible interactible) =>
        interactible is Object unityObject ? unityObject != null : interactible != null;
}

public class MainCamera : MonoBehaviour
{
    public static MainCamera instance;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(instance, this)) instance = null;
    }
}

public class MainCameraMovement : MonoBehaviour
{
    private void LateUpdate()
    {
        CharacterCam();
    }

    /// <summary>
    /// Puts the camera at the local character's head, looking where the character looks, tipped by the
    /// gamefeel shake.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CharacterCam()
    {
        Character local = Character.localCharacter;
        if (local == null || local.data.lookDirection.sqrMagnitude < Mathf.Epsilon) return;
        Bodypart head = local.GetBodypart(BodypartType.Head);
        Vector3 eyes = head != null ? head.transform.position : local.Center;
        transform.SetPositionAndRotation(eyes, Quaternion.LookRotation(local.data.lookDirection, Vector3.up));
        if (GamefeelHandler.instance != null) transform.Rotate(GamefeelHandler.instance.GetRotation(), Space.World);
    }
}

/// <summary>The camera's gamefeel: a shake rotation that dies away.</summary>
public class GamefeelHandler : MonoBehaviour
{
    /// <summary>Share of the shake left after one second.</summary>
    private const float ShakeLeftAfterSecond = 0.01f;

    public static GamefeelHandler instance;

    private Vector3 rotation;

    /// <summary>The camera's extra rotation this frame, as Euler angles in degrees.</summary>
    public Vector3 GetRotation() => rotation;

    /// <summary>Tips the camera by the given degrees (pitch, with half as much roll).</summary>
    public void AddShake(float degrees)
    {
        rotation += new Vector3(degrees, 0f, degrees * 0.5f);
    }

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(instance, this)) instance = null;
    }

    private void Update()
    {
        rotation *= System.MathF.Pow(ShakeLeftAfterSecond, Time.deltaTime);
    }
}

public static class HelperFunctions
{
    public enum LayerType
    {
        Terrain,
        TerrainMap
    }

    /// <summary>Terrain is the terrain layer; TerrainMap adds the map layer to it.</summary>
    public static LayerMask GetMask(LayerType layerType) =>
        layerType == LayerType.Terrain ? LayerMask.GetMask("Terrain") : LayerMask.GetMask("Terrain", "Map");

    /// <summary>The first non-trigger hit on the layer between two points; no collider when the line is clear.</summary>
    public static RaycastHit LineCheck(Vector3 from, Vector3 to, LayerType layerType)
    {
        Vector3 line = to - from;
        if (line.sqrMagnitude < Mathf.Epsilon) return default;
        return Physics.Raycast(from, line, out RaycastHit hit, line.magnitude, GetMask(layerType), QueryTriggerInteraction.Ignore)
            ? hit
            : default;
    }
}
