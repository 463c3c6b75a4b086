/*
 * Keeps a rope shape as a polyline from start to end whose interior points are contacts with
 * obstacles. Each segment also carries a material length, which may exceed its chord when the
 * segment hangs slack. Each Update either simulates locally or, after Follow and until Lead,
 * adopts contacts and materials received from elsewhere. The path restarts as a straight two-point
 * line when there are fewer than two points or either end jumps more than MaxEndJump. The steps
 * rely on one material per segment, which Begin, Split and Unwrap maintain, and Version rises
 * whenever points are inserted or removed.
 */
using System;
using System.Collections.Generic;
using Velvinex.Core.Physics;

namespace Velvinex.Core.Visual;

public sealed class RopeWrapPath
{
    /// <summary>
    /// Cap on interior contacts; wrapping and lip seating stop adding points at this count.
    /// </summary>
    public const int MaxContacts = 24;
    
    /// <summary>
    /// Multiple of radius for how far new contacts sit off a hit, their clearance, and the minimum
    /// spacing from their neighbours.
    /// </summary>
    public const float ContactLift = 2f;
    
    /// <summary>
    /// A segment counts as taut while its material is at most 1% over its chord; ApplyReel also
    /// uses this value as an absolute tolerance on total material.
    /// </summary>
    public const float TautTolerance = 0.01f;
    
    public const float MaxEndJump = 3f;

    private const float MinGap = 2f;
    
    private const int EdgeSearchSteps = 10;
    
    private const float SlackFlowRate = 4f;
    
    private const float MinMaterial = 0.01f;

    private const float FollowRate = 10f;

    /// <summary>
    /// A contact climbs only when the shortening per unit of movement exceeds this fraction of the
    /// normal pull.
    /// </summary>
    private const float ClimbFriction = 0.36f;
    
    private const float ClimbSpeed = 2f;
    
    private const float ClimbClearance = 0.5f;

    private const float TightenReach = 0.5f;
    
    private const int TightenSteps = 6;

    /// <summary>
    /// Cycled one entry per Climb call; the components weight the outward pull direction, world up
    /// and the sideways direction, in that order.
    /// </summary>
    private static readonly System.Numerics.Vector3[] ClimbBlends =
    [
        new(1f, 1f, 0f),
        new(1f, 1f, 1f),
        new(1f, 1f, -1f),
        new(0f, 1f, 1f),
        new(0f, 1f, -1f),
        new(1f, 2f, 0f),
        new(1f, 0f, 0f),
    ];

    private readonly List<System.Numerics.Vector3> _points = [];

    private readonly List<float> _materials = [];

    /// <summary>
    /// Previous end positions and reel amounts: wrapping compares old and new segments to find
    /// where the rope swept into geometry, and ApplyReel turns reel differences into material
    /// changes.
    /// </summary>
    private System.Numerics.Vector3 _lastStart;

    private System.Numerics.Vector3 _lastEnd;

    private float _lastFirstReel;

    private float _lastSecondReel;

    private int _climbTurn;

    /// <summary>
    /// Contacts and materials from the last Follow, used instead of simulation while IsFollowing.
    /// </summary>
    private readonly List<System.Numerics.Vector3> _remoteContacts = [];

    private readonly List<float> _remoteMaterials = [];

    public IReadOnlyList<System.Numerics.Vector3> Points => _points;

    public IReadOnlyList<float> Materials => _materials;

    public int ContactCount => _points.Count >= 2 ? _points.Count - 2 : 0;

    public int Version { get; private set; }

    public bool IsFollowing { get; private set; }

    public void Update(
        System.Numerics.Vector3 start,
        System.Numerics.Vector3 end,
        RopeLengthState length,
        float radius,
        float deltaTime,
        IRopeObstacles obstacles)
    {
        // A first call, a call after Clear, or an end moving more than MaxEndJump restarts the
        // path as one straight segment holding all material.
        if (_points.Count < 2
            || System.Numerics.Vector3.Distance(start, _lastStart) > MaxEndJump
            || System.Numerics.Vector3.Distance(end, _lastEnd) > MaxEndJump)
        {
            Begin(start, end, length);
        }

        _points[0] = start;
        _points[_points.Count - 1] = end;
        if (IsFollowing)
        {
            FollowRemote(length, deltaTime);
        }
        else
        {
            Simulate(length, radius, deltaTime, obstacles);
        }

        // Stored after the step, so the next call sees this frame's ends and reels as the old
        // state.
        _lastStart = start;
        _lastEnd = end;
        _lastFirstReel = length.FirstReel;
        _lastSecondReel = length.SecondReel;
    }

    public void Follow(
        IReadOnlyList<System.Numerics.Vector3> contacts,
        IReadOnlyList<float> materials)
    {
        _remoteContacts.Clear();
        _remoteContacts.AddRange(contacts);
        _remoteMaterials.Clear();
        _remoteMaterials.AddRange(materials);
        IsFollowing = true;
    }

    public void Lead()
    {
        IsFollowing = false;
    }

    public float Chord(int segment)
    {
        return System.Numerics.Vector3.Distance(_points[segment], _points[segment + 1]);
    }

    public bool IsTaut(int segment)
    {
        // Example: a chord of 2 allows material up to 2.02, so 2.015 is taut and 2.1 is slack.
        return _materials[segment] <= Chord(segment) * (1f + TautTolerance);
    }

    public float PathLength()
    {
        float total = 0f;
        for (int index = 1; index < _points.Count; index++)
        {
            total += System.Numerics.Vector3.Distance(_points[index - 1], _points[index]);
        }

        return total;
    }

    /// <summary>
    /// Gives the direction from the chosen end toward its neighbouring point, with the whole path
    /// length; fails with fewer than two points or when that neighbour coincides with the end.
    /// </summary>
    public bool TrySpan(bool fromStart, out RopeSpan span)
    {
        span = default;
        if (_points.Count < 2)
        {
            return false;
        }

        int lastPoint = _points.Count - 1;
        System.Numerics.Vector3 anchor = fromStart ? _points[0] : _points[lastPoint];
        System.Numerics.Vector3 toward = (fromStart ? _points[1] : _points[lastPoint - 1]) - anchor;
        float length = toward.Length();
        if (length < float.Epsilon)
        {
            return false;
        }

        span = new RopeSpan(toward / length, PathLength());
        return true;
    }

    public void Clear()
    {
        _points.Clear();
        _materials.Clear();
    }

    private void Simulate(
        RopeLengthState length,
        float radius,
        float deltaTime,
        IRopeObstacles obstacles)
    {
        // Reel changes land first so taut tests use current material, stale contacts are dropped
        // before new wraps are searched, and slack flows last over the final point set.
        ApplyReel(length);
        Climb(radius, deltaTime, obstacles);
        Unwrap(radius, obstacles);
        WrapStart(radius, obstacles);
        WrapEnd(radius, obstacles);
        SeatLowerLip(radius, obstacles);
        FlowSlack(deltaTime);
    }

    private void FollowRemote(RopeLengthState length, float deltaTime)
    {
        System.Numerics.Vector3 tip = _points[0];
        System.Numerics.Vector3 end = _points[_points.Count - 1];
        // A different contact count replaces all interior points and bumps Version. An equal count
        // eases each contact toward its remote position; FollowRate 10 at deltaTime 0.016 moves it
        // 16% of the way.
        if (ContactCount != _remoteContacts.Count)
        {
            _points.Clear();
            _points.Add(tip);
            _points.AddRange(_remoteContacts);
            _points.Add(end);
            Version++;
        }
        else
        {
            float blend = Math.Clamp(FollowRate * deltaTime, 0f, 1f);
            for (int index = 0; index < _remoteContacts.Count; index++)
            {
                _points[index + 1] = System.Numerics.Vector3.Lerp(
                    _points[index + 1],
                    _remoteContacts[index],
                    blend);
            }
        }

        _materials.Clear();
        // Remote materials are reused only when they match the segment count; otherwise the total
        // is spread by chord length.
        if (_remoteMaterials.Count == _points.Count - 1)
        {
            _materials.AddRange(_remoteMaterials);
        }
        else
        {
            SpreadByChords(length.Total);
        }

        // The last segment absorbs any difference so that materials add up to length.Total,
        // floored at MinMaterial.
        int adjacentEnd = _materials.Count - 1;
        _materials[adjacentEnd] = MathF.Max(
            _materials[adjacentEnd] + length.Total - Sum(),
            MinMaterial);
    }

    /// <summary>
    /// Tries to slide each contact whose two segments are both taut a short step in a direction
    /// drawn from the current blend; the move is kept only if CanClimb accepts it.
    /// </summary>
    private void Climb(float radius, float deltaTime, IRopeObstacles obstacles)
    {
        float clearance = radius * MinGap;
        System.Numerics.Vector3 blend = ClimbBlends[_climbTurn];
        _climbTurn = (_climbTurn + 1) % ClimbBlends.Length;
        for (int index = 1; index < _points.Count - 1; index++)
        {
            if (!IsTaut(index - 1) || !IsTaut(index))
            {
                continue;
            }

            System.Numerics.Vector3 contact = _points[index];
            // The sum of unit vectors toward the neighbours has a length from 0, when they lie in
            // opposite directions, to 2, when they lie the same way, and it gives the direction
            // tension pulls the contact.
            System.Numerics.Vector3 pull = Direction(contact, _points[index - 1]) + Direction(contact, _points[index + 1]);
            if (pull.LengthSquared() < float.Epsilon)
            {
                continue;
            }

            System.Numerics.Vector3 outward = System.Numerics.Vector3.Normalize(pull);
            // The sideways axis is undefined when the pull is vertical, so such contacts are
            // skipped.
            System.Numerics.Vector3 sideways = System.Numerics.Vector3.Cross(outward, System.Numerics.Vector3.UnitY);
            if (sideways.LengthSquared() < float.Epsilon)
            {
                continue;
            }

            System.Numerics.Vector3 rising = System.Numerics.Vector3.Normalize(
                outward * blend.X
                + System.Numerics.Vector3.UnitY * blend.Y
                + System.Numerics.Vector3.Normalize(sideways) * blend.Z);
            System.Numerics.Vector3 candidate = obstacles.Resolve(
                contact,
                contact + rising * ClimbSpeed * deltaTime,
                clearance);
            if (CanClimb(index, contact, candidate, pull.Length(), radius, obstacles))
            {
                _points[index] = candidate;
            }
        }
    }
    /// <summary>
    /// Works at the lower end. If the segment from that end to its neighbouring contact passes
    /// through geometry while an equally long vertical above the end is clear, an edge found
    /// between the two is inserted beside the end. The point next to the end is then tightened.
    /// </summary>
    private void SeatLowerLip(float radius, IRopeObstacles obstacles)
    {
        if (ContactCount == 0)
        {
            return;
        }

        int lastPoint = _points.Count - 1;
        bool startSide = _points[0].Y <= _points[lastPoint].Y;
        int lowerEnd = startSide ? 0 : lastPoint;
        int anchor = startSide ? 1 : lastPoint - 1;
        if (ContactCount < MaxContacts
            && TryFindLipEdge(_points[lowerEnd], _points[anchor], radius, obstacles, out System.Numerics.Vector3 lipEdge))
        {
            Split(startSide ? 1 : lastPoint, lipEdge);
            // In both orientations the inserted lip edge now sits next to the lower end, so it is
            // the point tightened.
            anchor = startSide ? 1 : _points.Count - 2;
        }

        Tighten(anchor, radius, obstacles);
    }

    private bool TryFindLipEdge(
        System.Numerics.Vector3 end,
        System.Numerics.Vector3 lip,
        float radius,
        IRopeObstacles obstacles,
        out System.Numerics.Vector3 edge)
    {
        edge = System.Numerics.Vector3.Zero;
        if (!obstacles.TryHit(end, lip, radius, out _, out _))
        {
            return false;
        }

        // TryFindEdge then bisects between this clear vertical and the blocked segment to the lip.
        System.Numerics.Vector3 above = end + System.Numerics.Vector3.UnitY * System.Numerics.Vector3.Distance(end, lip);
        return !obstacles.TryHit(end, above, radius, out _, out _)
            && TryFindEdge(end, above, end, lip, radius, obstacles, out edge);
    }

    /// <summary>
    /// Moves a taut contact along its pull direction, by bisection up to TightenReach, to the
    /// farthest tested spot that keeps clearance and clear lines to both neighbours; contacts whose
    /// pull points downward are left alone.
    /// </summary>
    private void Tighten(int index, float radius, IRopeObstacles obstacles)
    {
        if (!IsTaut(index - 1) || !IsTaut(index))
        {
            return;
        }

        System.Numerics.Vector3 contact = _points[index];
        System.Numerics.Vector3 pull = Direction(contact, _points[index - 1]) + Direction(contact, _points[index + 1]);
        if (pull.LengthSquared() < float.Epsilon)
        {
            return;
        }

        System.Numerics.Vector3 outward = System.Numerics.Vector3.Normalize(pull);
        if (outward.Y < 0f)
        {
            return;
        }

        float reach = 0f;
        float beyond = TightenReach;
        // Six halvings of 0.5 resolve the reach to about 0.008.
        for (int iteration = 0; iteration < TightenSteps; iteration++)
        {
            float candidate = (reach + beyond) * 0.5f;
            if (IsSeatClear(index, contact, contact + outward * candidate, radius, obstacles))
            {
                reach = candidate;
            }
            else
            {
                beyond = candidate;
            }
        }

        if (reach > 0f)
        {
            _points[index] = contact + outward * reach;
        }
    }

    private bool IsSeatClear(
        int index,
        System.Numerics.Vector3 contact,
        System.Numerics.Vector3 candidate,
        float radius,
        IRopeObstacles obstacles)
    {
        float clearance = radius * MinGap;
        return !obstacles.TryHit(contact, candidate, clearance, out _, out _)
            && !obstacles.TryHit(_points[index - 1], candidate, radius, out _, out _)
            && !obstacles.TryHit(candidate, _points[index + 1], radius, out _, out _);
    }

    /// <summary>
    /// Accepts a move only if it does not lower the contact, shortens the two adjacent segments
    /// enough relative to the remaining pull, and leaves both new segments clear of geometry at
    /// half the radius.
    /// </summary>
    private bool CanClimb(
        int index,
        System.Numerics.Vector3 contact,
        System.Numerics.Vector3 candidate,
        float pull,
        float radius,
        IRopeObstacles obstacles)
    {
        float shift = System.Numerics.Vector3.Distance(contact, candidate);
        if (shift < float.Epsilon || candidate.Y < contact.Y)
        {
            return false;
        }

        float tangent = (SpanThrough(index, contact) - SpanThrough(index, candidate)) / shift;
        // Example: pull 1.6 and tangent 0.6 give a normal of about 1.48 and a threshold of about
        // 0.53, so the climb passes; tangent 0.5 gives a threshold of about 0.55 and fails.
        float normal = MathF.Sqrt(MathF.Max(pull * pull - tangent * tangent, 0f));
        if (tangent <= ClimbFriction * normal)
        {
            return false;
        }

        float clearance = radius * ClimbClearance;
        return !obstacles.TryHit(_points[index - 1], candidate, clearance, out _, out _)
            && !obstacles.TryHit(candidate, _points[index + 1], clearance, out _, out _);
    }

    /// <summary>
    /// Example: total 10 over chords 3 and 1 gives 7.5 and 2.5; a zero-length path splits the total
    /// evenly.
    /// </summary>
    private void SpreadByChords(float total)
    {
        float length = PathLength();
        for (int index = 0; index < _points.Count - 1; index++)
        {
            _materials.Add(length < float.Epsilon
                ? total / (_points.Count - 1)
                : total * Chord(index) / length);
        }
    }

    /// <summary>
    /// Also resets the previous-frame values, so the same call applies no reel difference.
    /// </summary>
    private void Begin(System.Numerics.Vector3 start, System.Numerics.Vector3 end, RopeLengthState length)
    {
        _points.Clear();
        _materials.Clear();
        _points.Add(start);
        _points.Add(end);
        _materials.Add(length.Total);
        _lastStart = start;
        _lastEnd = end;
        _lastFirstReel = length.FirstReel;
        _lastSecondReel = length.SecondReel;
        Version++;
    }

    private void ApplyReel(RopeLengthState length)
    {
        // FirstReel changes are taken from the end segment working toward the start, and
        // SecondReel changes from the first segment working toward the end; a positive change
        // removes material.
        int endSegment = _materials.Count - 1;
        Take(endSegment, -1, length.FirstReel - _lastFirstReel);
        Take(0, 1, length.SecondReel - _lastSecondReel);
        _lastFirstReel = length.FirstReel;
        _lastSecondReel = length.SecondReel;

        // Any leftover mismatch with length.Total beyond TautTolerance is settled at the end
        // segment, adding material when short and removing it when over.
        float remainder = length.Total - Sum();
        if (MathF.Abs(remainder) > TautTolerance)
        {
            Take(endSegment, -1, -remainder);
        }
    }

    /// <summary>
    /// A negative amount adds its size to the single segment. A positive amount is removed while
    /// walking in steps of inward, leaving each segment at least MinMaterial, and whatever cannot
    /// be removed is not applied. Example: [1, 0.5] taking 0.8 from segment 1 with inward -1 leaves
    /// [0.69, 0.01].
    /// </summary>
    private void Take(int segment, int inward, float amount)
    {
        if (amount < 0f)
        {
            _materials[segment] -= amount;
            return;
        }

        for (int index = segment;
             index >= 0 && index < _materials.Count && amount > 0f;
             index += inward)
        {
            float taken = MathF.Min(amount, MathF.Max(_materials[index] - MinMaterial, 0f));
            _materials[index] -= taken;
            amount -= taken;
        }
    }

    /// <summary>
    /// Where either side of a contact is slack, material drifts toward a split proportional to the
    /// two chords; materials 3 and 1 over equal chords aim for 2 each, and blend 0.5 moves them to
    /// 2.5 and 1.5.
    /// </summary>
    private void FlowSlack(float deltaTime)
    {
        float blend = Math.Clamp(SlackFlowRate * deltaTime, 0f, 1f);
        for (int index = 1; index < _points.Count - 1; index++)
        {
            int before = index - 1;
            if (IsTaut(before) && IsTaut(index))
            {
                continue;
            }

            float beforeLength = Chord(before);
            float afterLength = Chord(index);
            float total = beforeLength + afterLength;
            if (total < float.Epsilon)
            {
                continue;
            }

            float targetBefore = (_materials[before] + _materials[index]) * beforeLength / total;
            float shift = (targetBefore - _materials[before]) * blend;
            _materials[before] += shift;
            _materials[index] -= shift;
        }
    }

    /// <summary>
    /// Drops any contact whose neighbours have a clear line past geometry, merging its two
    /// materials, and restarts the scan because removal changes which points are neighbours.
    /// </summary>
    private void Unwrap(float radius, IRopeObstacles obstacles)
    {
        int index = 1;
        while (index < _points.Count - 1)
        {
            if (obstacles.TryHit(_points[index - 1], _points[index + 1], radius, out _, out _))
            {
                index++;
                continue;
            }

            _materials[index - 1] += _materials[index];
            _materials.RemoveAt(index);
            _points.RemoveAt(index);
            Version++;
            index = 1;
        }
    }

    /// <summary>
    /// Compares last frame's first segment, from _lastStart to the next contact or to _lastEnd when
    /// there is none, with the current one. It inserts contacts beside the start until there is no
    /// new hit, a contact lands too close to its neighbours, or MaxContacts is reached.
    /// </summary>
    private void WrapStart(float radius, IRopeObstacles obstacles)
    {
        while (ContactCount < MaxContacts)
        {
            System.Numerics.Vector3 anchor = ContactCount == 0 ? _lastEnd : _points[1];
            if (!TryFindEdge(_lastStart, anchor, _points[0], _points[1], radius, obstacles, out System.Numerics.Vector3 contact)
                || IsCrowded(contact, 0, 1, radius))
            {
                return;
            }

            Split(1, contact);
        }
    }

    /// <summary>
    /// Mirrors WrapStart for the end segment, using _lastEnd as the old end position and inserting
    /// before the end.
    /// </summary>
    private void WrapEnd(float radius, IRopeObstacles obstacles)
    {
        while (ContactCount < MaxContacts)
        {
            int last = _points.Count - 1;
            if (!TryFindEdge(_points[last - 1], _lastEnd, _points[last - 1], _points[last], radius, obstacles, out System.Numerics.Vector3 contact)
                || IsCrowded(contact, last - 1, last, radius))
            {
                return;
            }

            Split(last, contact);
        }
    }

    /// <summary>
    /// Divides the segment's material in proportion to the distances to the new contact; material 4
    /// with distances 1 and 3 becomes 1 and 3.
    /// </summary>
    private void Split(int index, System.Numerics.Vector3 contact)
    {
        int segment = index - 1;
        float onEntry = System.Numerics.Vector3.Distance(_points[segment], contact);
        float toExit = System.Numerics.Vector3.Distance(contact, _points[index]);
        float length = _materials[segment];
        float entry = onEntry + toExit < float.Epsilon ? 0.5f : onEntry / (onEntry + toExit);
        _points.Insert(index, contact);
        _materials[segment] = length * entry;
        _materials.Insert(index, length * (1f - entry));
        Version++;
    }

    /// <summary>
    /// Returns false only when the current segment is clear. If the old segment was clear, ten
    /// bisection steps between old and new locate where contact began, and outward points from that
    /// hit back toward the last clear segment; otherwise the hit normal is used. The contact is
    /// placed radius times ContactLift out and passed through obstacles.Resolve.
    /// </summary>
    private bool TryFindEdge(
        System.Numerics.Vector3 oldFrom,
        System.Numerics.Vector3 oldTo,
        System.Numerics.Vector3 from,
        System.Numerics.Vector3 to,
        float radius,
        IRopeObstacles obstacles,
        out System.Numerics.Vector3 contact)
    {
        contact = System.Numerics.Vector3.Zero;
        if (!obstacles.TryHit(from, to, radius, out System.Numerics.Vector3 crossing, out System.Numerics.Vector3 normal))
        {
            return false;
        }

        System.Numerics.Vector3 outward = normal;
        if (!obstacles.TryHit(oldFrom, oldTo, radius, out _, out _))
        {
            float lastClear = 0f;
            float firstHit = 1f;
            for (int iteration = 0; iteration < EdgeSearchSteps; iteration++)
            {
                float blend = (lastClear + firstHit) * 0.5f;
                if (obstacles.TryHit(
                    System.Numerics.Vector3.Lerp(oldFrom, from, blend),
                    System.Numerics.Vector3.Lerp(oldTo, to, blend),
                    radius,
                    out System.Numerics.Vector3 hitPoint,
                    out System.Numerics.Vector3 hitNormal))
                {
                    firstHit = blend;
                    crossing = hitPoint;
                    normal = hitNormal;
                }
                else
                {
                    lastClear = blend;
                }
            }

            System.Numerics.Vector3 offEdge = ClosestOnSegment(
                System.Numerics.Vector3.Lerp(oldFrom, from, lastClear),
                System.Numerics.Vector3.Lerp(oldTo, to, lastClear),
                crossing) - crossing;
            outward = offEdge.LengthSquared() > float.Epsilon
                ? System.Numerics.Vector3.Normalize(offEdge)
                : normal;
        }

        System.Numerics.Vector3 candidate = crossing + outward * (radius * ContactLift);
        float clearance = radius * ContactLift;
        contact = obstacles.Resolve(candidate, candidate, clearance);
        return true;
    }

    private bool IsCrowded(System.Numerics.Vector3 contact, int before, int after, float radius)
    {
        // Example: radius 0.05 requires 0.1 to both neighbours.
        float spacing = radius * ContactLift;
        return System.Numerics.Vector3.Distance(contact, _points[before]) < spacing
            || System.Numerics.Vector3.Distance(contact, _points[after]) < spacing;
    }

    private float Sum()
    {
        float sum = 0f;
        foreach (float material in _materials)
        {
            sum += material;
        }

        return sum;
    }

    private float SpanThrough(int contact, System.Numerics.Vector3 position)
    {
        return System.Numerics.Vector3.Distance(_points[contact - 1], position)
             + System.Numerics.Vector3.Distance(position, _points[contact + 1]);
    }

    private static System.Numerics.Vector3 Direction(System.Numerics.Vector3 from, System.Numerics.Vector3 to)
    {
        System.Numerics.Vector3 delta = to - from;
        return delta.LengthSquared() < float.Epsilon ? System.Numerics.Vector3.Zero : System.Numerics.Vector3.Normalize(delta);
    }

    private static System.Numerics.Vector3 ClosestOnSegment(
        System.Numerics.Vector3 a,
        System.Numerics.Vector3 b,
        System.Numerics.Vector3 point)
    {
        System.Numerics.Vector3 step = b - a;
        float lengthSquared = step.LengthSquared();
        if (lengthSquared < float.Epsilon)
        {
            return a;
        }

        float along = Math.Clamp(System.Numerics.Vector3.Dot(point - a, step) / lengthSquared, 0f, 1f);
        return a + step * along;
    }
}
