/*
 * Reduces the load an actor feels on a rope when allies brace on the partner's other ropes.
 * HelpersFor counts other links on the partner whose far actor is not the asking actor, holds its
 * end and has footing that allows bracing. Multiplier turns that count into the divisor SharedLoad
 * applies.
 */
using System;
using System.Collections.Generic;
using Velvinex.Core.Data;
using Velvinex.Core.Interaction;

namespace Velvinex.Core.Physics
{
    public sealed class TeamPull
    {
        public const float FirstHelperBonus = 0.6f;
        public const float HelperFalloff = 2f / 3f;

        private readonly RopeHandPolicy _policy;
        private readonly IFootingSource _footing;

        public TeamPull(RopeHandPolicy policy, IFootingSource footing)
        {
            _policy = policy;
            _footing = footing;
        }

        public int HelpersFor(RopeLink link, int actor, IReadOnlyCollection<RopeLink> links)
        {
            int partner = link.Partner(actor);
            int helpers = 0;
            foreach (RopeLink candidate in links)
            {
                if (candidate == link || !candidate.Contains(partner))
                    continue;
                int ally = candidate.Partner(partner);
                if (ally == actor || !candidate.IsHeldBy(ally))
                    continue;
                if (_policy.CanBrace(_footing.FootingOf(ally)))
                    helpers++;
            }
            return helpers;
        }

        public float Multiplier(int helpers)
        {
            if (helpers <= 0)
                return 1f;
            // A geometric sum, 1 + 0.6·(1 − (2/3)^n)/(1/3): one helper gives 1.6, two give 2.0,
            // and the value approaches 2.8.
            float fadingIncrement = 1f - MathF.Pow(HelperFalloff, helpers);
            return 1f + FirstHelperBonus * fadingIncrement / (1f - HelperFalloff);
        }

        public float SharedLoad(RopeLink link, int actor, IReadOnlyCollection<RopeLink> links, float load)
            => load / Multiplier(HelpersFor(link, actor, links));
    }
}
