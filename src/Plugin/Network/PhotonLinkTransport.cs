using ExitGames.Client.Photon;
using Photon.Pun;
using Velvinex.Core.Data;
using Velvinex.Core.Links;
using System.Globalization;

namespace Velvinex.Plugin.Network;

/// <summary>
/// Moves link endpoints through the room's custom properties: links under
/// <c>rkb.link.</c> keys, waiting ends under <c>rkb.end.</c> keys. Stale
/// links are deleted by the host with a compare-and-delete write.
/// </summary>
public sealed class PhotonLinkTransport : ILinkTransport
{
    /// <summary>
    /// These keys start with rkb.cfg., so Dispatch never takes them for link or end keys.
    /// </summary>
    public const string MaxLengthKey = "rkb.cfg.maxLength";
    public const string AllowHooksKey = "rkb.cfg.allowHooks";
    public const string LockLinksKey = "rkb.cfg.lockLinks";

    /// <summary>
    /// Keys containing this marker never leave the writer's machine.
    /// </summary>
    private const string LocalOnlyMarker = "-";

    /// <summary>
    /// Flags travel as strings. On read, any string other than "1" counts as false.
    /// </summary>
    private const string TrueValue = "1";
    private const string FalseValue = "0";

    private readonly LinkPayloadCodec _codec = new();

    /// <summary>
    /// The writer of the message now being dispatched, read by the sync while
    /// it applies links; zero otherwise. Only meaningful during dispatch.
    /// </summary>
    public int DispatchingWriter { get; private set; }

    /// <summary>
    /// Whether own property sets come back on the wire.
    /// </summary>
    public bool EchoesOwnUpdates =>
        PhotonNetwork.InRoom
        && !PhotonNetwork.OfflineMode
        && PhotonNetwork.CurrentRoom.BroadcastPropertiesChangeToAll;

    public void Publish(LinkUpdate update)
    {
        if (IsLocalOnly(update.Key))
            return;

        // A null expected table makes the write unconditional, overwriting whatever the key holds.
        Send(update.Key, _codec.EncodeLink(update), expected: null);
    }

    public void PublishEnd(EndUpdate update)
    {
        if (IsLocalOnly(update.Key))
            return;

        Send(update.Key, _codec.EncodeEnd(update.State), expected: null);
    }

    public void DeleteIfUnchanged(LinkUpdate expected)
    {
        // The old payload riding along makes PUN perform the write as a
        // compare-and-delete, so a new link published into the same key
        // between the enumeration and this call always survives.
        Send(expected.Key, value: null, new ExitGames.Client.Photon.Hashtable
        {
            [expected.Key] = _codec.EncodeLink(expected),
        });

        // A key that does not parse into a pair is still deleted above, but it has no end keys to
        // clear.
        if (!LinkKeys.TryParse(expected.Key, out var first, out var second))
            return;

        // Also clear the link's waiting ends, if any are left.
        DeleteEndIfUnchanged(LinkKeys.BuildEnd(first, second, first));
        DeleteEndIfUnchanged(LinkKeys.BuildEnd(first, second, second));
    }

    public void PublishMaxLength(float maxLength) =>
        Send(MaxLengthKey, maxLength.ToString("R", CultureInfo.InvariantCulture),
            expected: null);

    public bool TryReadMaxLength(ExitGames.Client.Photon.Hashtable properties,
        out float maxLength)
    {
        // Missing or unparsable yields 0 and false, so callers must check the result before using
        // the value.
        maxLength = 0f;
        return properties[MaxLengthKey] is string text
            && float.TryParse(text, NumberStyles.Float,
                CultureInfo.InvariantCulture, out maxLength);
    }

    public void PublishFlag(string key, bool value) =>
        Send(key, value ? TrueValue : FalseValue, expected: null);

    /// <summary>
    /// Reads a host flag; returns false when the batch does not carry it.
    /// </summary>
    public bool TryReadFlag(ExitGames.Client.Photon.Hashtable properties,
        string key, out bool value)
    {
        // Absent reads as false. The return value tells "absent" apart from an explicit "0".
        value = properties[key] is string text && text == TrueValue;
        return properties[key] is string;
    }

    /// <summary>
    /// Hands every link and end key in the batch to its consumer.
    /// </summary>
    public void Dispatch(ExitGames.Client.Photon.Hashtable properties,
        LinkRegistry registry, UntiedKeySweeper sweeper, float now)
    {
        foreach (System.Collections.DictionaryEntry entry in properties)
        {
            // Non-string keys are dropped silently.
            if (entry.Key is not string key)
                continue;

            // A deleted key arrives with a null value. A non-string value also becomes null here
            // and is treated the same way.
            var payload = entry.Value as string;
            if (key.StartsWith("rkb.link."))
            {
                DispatchLink(key, payload, registry, sweeper, now);
            }
            else if (key.StartsWith("rkb.end.")
                     && _codec.TryDecodeEnd(key, payload, out var end))
            {
                registry.ReceiveEnd(end);
            }
        }
    }

    private void DispatchLink(string key, string? payload,
        LinkRegistry registry, UntiedKeySweeper sweeper, float now)
    {
        if (payload is null)
        {
            // The key was deleted, so the sweeper stops tracking its age.
            sweeper.Forget(key);
            return;
        }

        if (!_codec.TryDecodeLink(key, payload, out var update))
            return; // malformed, or a key of another mod

        sweeper.Observe(update, now);
        // Set only around Receive and put back to zero afterwards, so zero means nothing is being
        // dispatched.
        DispatchingWriter = update.WriterActor;
        registry.Receive(update);
        DispatchingWriter = 0;
    }

    /// <summary>
    /// Deletes an end key, provided the room still holds its current value.
    /// </summary>
    private void DeleteEndIfUnchanged(string endKey)
    {
        // Reads this client's cached room properties. If the end is already gone there, nothing is
        // sent.
        if (Photon.Pun.PhotonNetwork.CurrentRoom.CustomProperties[endKey]
            is not string current)
        {
            return;
        }

        // The cached value rides along as the expected one, so an end rewritten in the meantime
        // survives the delete.
        Send(endKey, value: null, new ExitGames.Client.Photon.Hashtable
        {
            [endKey] = current,
        });
    }

    private bool IsLocalOnly(string key) => key.Contains(LocalOnlyMarker);

    /// <param name="expected">
    /// Compare-and-set values; the write is dropped when the room no longer
    /// holds them, which also makes setting null to the key a safe delete.
    /// </param>
    private void Send(string key, string? value, ExitGames.Client.Photon.Hashtable? expected)
    {
        // Every send is dropped silently outside a room.
        if (!PhotonNetwork.InRoom)
            return;

        PhotonNetwork.CurrentRoom.SetCustomProperties(
            new ExitGames.Client.Photon.Hashtable { [key] = value }, expected);
    }
}
