// Stand-in for the host (the game, its loader and modding library): not the real library.
// Written from the mod's calls; members enter as the mod uses them.
// SphereSearch and BullseyeSearch: live bodies' hurt boxes found by distance and angle.

using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public partial class OverlapAttack { }

    public partial class SphereSearch
    {
        struct Candidate
        {
            public HurtBox hurtBox;
            public float distanceSqr;
        }

        readonly List<Candidate> candidates = new List<Candidate>();

        public Vector3 origin;
        public float radius;
        public LayerMask mask;
        /// <summary>
        /// This stub never reads this field, unlike the game's SphereSearch, which passes it to the
        /// physics overlap query it runs to find colliders.
        /// </summary>
        public QueryTriggerInteraction queryTriggerInteraction;

        // Hurt boxes whose sphere reaches into the search sphere (the mask must hold entityPrecise).
        public SphereSearch RefreshCandidates()
        {
            candidates.Clear();
            if ((mask & (1 << HostHitGeometry.HurtBoxLayer)) == 0) return this;
            foreach (HurtBox hb in HostHitGeometry.LiveHurtBoxes())
            {
                float d = Mathf.Max(0f, (hb.transform.position - origin).magnitude - HostHitGeometry.Radius(hb));
                if (d <= radius) candidates.Add(new Candidate { hurtBox = hb, distanceSqr = d * d });
            }
            return this;
        }

        public SphereSearch FilterCandidatesByHurtBoxTeam(TeamMask teamMask)
        {
            candidates.RemoveAll(c => !c.hurtBox || !teamMask.HasTeam(c.hurtBox.teamIndex));
            return this;
        }

        public SphereSearch FilterCandidatesByDistinctHurtBoxEntities()
        {
            var seen = new HashSet<HealthComponent>();
            candidates.RemoveAll(c => !c.hurtBox || !seen.Add(c.hurtBox.healthComponent));
            return this;
        }

        public SphereSearch OrderCandidatesByDistance()
        {
            candidates.Sort((a, b) => a.distanceSqr.CompareTo(b.distanceSqr));
            return this;
        }

        public SphereSearch ClearCandidates()
        {
            candidates.Clear();
            return this;
        }

        public HurtBox[] GetHurtBoxes() => candidates.Select(c => c.hurtBox).ToArray();

        public void GetHurtBoxes(List<HurtBox> dest) => dest.AddRange(candidates.Select(c => c.hurtBox));
    }

    public partial class BullseyeSearch
    {
        public enum SortMode { None, Distance, Angle, DistanceAndAngle }

        struct Candidate
        {
            public HurtBox hurtBox;
            public float distanceSqr;
            public float dot;
        }

        readonly List<Candidate> candidates = new List<Candidate>();

        public CharacterBody viewer;
        public Vector3 searchOrigin;
        public Vector3 searchDirection;
        public float minDistanceFilter;
        public float maxDistanceFilter = float.PositiveInfinity;
        public float maxAngleFilter = 180f;
        public TeamMask teamMaskFilter = TeamMask.all;
        public bool filterByLoS = true;
        public bool filterByDistinctEntity;
        public SortMode sortMode = SortMode.Distance;

        // Main hurt boxes of live bodies on an allowed team within the distance band and the cone
        // around searchDirection, seen from searchOrigin when filterByLoS.
        public void RefreshCandidates()
        {
            candidates.Clear();
            Vector3 dir = searchDirection.sqrMagnitude > 0f ? searchDirection.normalized : Vector3.forward;
            float minDot = Mathf.Cos(Mathf.Clamp(maxAngleFilter, 0f, 180f) * Mathf.Deg2Rad);
            var seen = new HashSet<HealthComponent>();
            foreach (HurtBox hb in HostHitGeometry.LiveHurtBoxes())
            {
                if (!teamMaskFilter.HasTeam(hb.teamIndex)) continue;
                Vector3 to = hb.transform.position - searchOrigin;
                float d = to.magnitude;
                if (d < minDistanceFilter || d > maxDistanceFilter) continue;
                float dot = d > 0f ? Vector3.Dot(dir, to / d) : 1f;
                if (maxAngleFilter < 180f && dot < minDot) continue;
                if (filterByLoS && HostHitGeometry.Blocked(searchOrigin, hb.transform.position)) continue;
                if (filterByDistinctEntity && !seen.Add(hb.healthComponent)) continue;
                candidates.Add(new Candidate { hurtBox = hb, distanceSqr = d * d, dot = dot });
            }
        }

        public void FilterOutGameObject(GameObject gameObject)
        {
            candidates.RemoveAll(c => !c.hurtBox || (c.hurtBox.healthComponent && c.hurtBox.healthComponent.gameObject == gameObject));
        }

        public IEnumerable<HurtBox> GetResults()
        {
            IEnumerable<Candidate> ordered = candidates;
            switch (sortMode)
            {
                case SortMode.Distance: ordered = candidates.OrderBy(c => c.distanceSqr); break;
                case SortMode.Angle: ordered = candidates.OrderByDescending(c => c.dot); break;
                case SortMode.DistanceAndAngle: ordered = candidates.OrderByDescending(c => c.dot / Mathf.Max(1f, Mathf.Sqrt(c.distanceSqr))); break;
            }
            return ordered.Select(c => c.hurtBox).ToList();
        }
    }
}
