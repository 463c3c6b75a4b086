/*
 * Scores how stable a bracing actor is, using the rope links around it. An actor braces when the
 * hand policy allows bracing on its footing and it holds at least one link. Resolve takes the loss
 * left by a recursive chain of bracing partners, scales it down by a factor for each other bracing
 * member of the connected group, and caps the result at MaxStability. The visited, group and
 * frontier collections are fields that are cleared at the start of each pass.
 */
using System;
using System.Collections.Generic;
using Velvinex.Core.Data;
using Velvinex.Core.Interaction;

namespace Velvinex.Core.Physics;

public sealed class StabilityResolver
{
    private readonly IRopeSettings _settings;

    private readonly RopeHandPolicy _policy;

    private readonly IFootingSource _footing;

    private readonly HashSet<int> _visited = [];

    private readonly HashSet<int> _group = [];

    private readonly Queue<int> _frontier = [];

    public StabilityResolver(
        IRopeSettings settings,
        RopeHandPolicy policy,
        IFootingSource footing)
    {
        _settings = settings;
        _policy = policy;
        _footing = footing;
    }

    public float Resolve(int actor, IReadOnlyCollection<RopeLink> links)
    {
        if (!IsBracing(actor, links))
        {
            return 0f;
        }

        int group = CountBracingInGroup(actor, links) - 1;
        // Example: GroupBonus 0.2 with two other bracing members gives 0.8 squared, 0.64; the
        // count includes the actor itself, hence the minus one.
        float groupFactor = MathF.Pow(1f - _settings.GroupBonus, group);
        _visited.Clear();
        float loss = (1f - ResolveChain(actor, links)) * groupFactor;
        return MathF.Min(1f - loss, _settings.MaxStability);
    }

    private float ResolveChain(int actor, IReadOnlyCollection<RopeLink> links)
    {
        _visited.Add(actor);
        float survival = 1f - _settings.BraceResistance;
        foreach (RopeLink link in links)
        {
            if (!link.Contains(actor))
            {
                continue;
            }

            int partner = link.Partner(actor);
            if (link.IsHeldBy(partner)
                && _policy.CanBrace(_footing.FootingOf(partner))
                && !_visited.Contains(partner))
            {
                // Each qualifying partner cuts the remaining loss: BraceResistance 0.5,
                // ChainSupport 0.6 and a partner chain of 0.5 give survival 0.5 times 0.7, so
                // 0.65. _visited stops cycles, so each actor recurses at most once per pass.
                survival *= 1f - _settings.ChainSupport * ResolveChain(partner, links);
            }
        }

        return 1f - survival;
    }

    private int CountBracingInGroup(int actor, IReadOnlyCollection<RopeLink> links)
    {
        _group.Clear();
        _frontier.Clear();
        _group.Add(actor);
        _frontier.Enqueue(actor);
        while (_frontier.Count > 0)
        {
            int current = _frontier.Dequeue();
            foreach (RopeLink link in links)
            {
                if (link.Contains(current) && _group.Add(link.Partner(current)))
                {
                    _frontier.Enqueue(link.Partner(current));
                }
            }
        }

        int bracing = 0;
        foreach (int member in _group)
        {
            if (IsBracing(member, links))
            {
                bracing++;
            }
        }

        return bracing;
    }

    private bool IsBracing(int actor, IReadOnlyCollection<RopeLink> links)
    {
        if (!_policy.CanBrace(_footing.FootingOf(actor)))
        {
            return false;
        }

        foreach (RopeLink link in links)
        {
            if (link.IsHeldBy(actor))
            {
                return true;
            }
        }

        return false;
    }
}
