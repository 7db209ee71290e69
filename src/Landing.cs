/*
 * Finds ground where a character can be set down off a ship. Search casts rings of downward rays
 * outward around the disembarking player and the ship, and hands each usable hit to Valid. Valid
 * rejects points that are out of range, warded, at or below water, too close to a recent
 * reservation, on uneven footing or blocked for the character's capsule. Reserve holds a chosen
 * spot for five seconds of real time so later landings avoid it, and Clear drops every
 * reservation. SafeBirth applies a lighter ground-and-water test to a character's current
 * position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Ellavex.Beastferry
{
    internal static class Landing
    {
        /// <summary>
        /// Entries expire by realtimeSinceStartup and are pruned lazily inside Valid.
        /// </summary>
        private static readonly List<(Vector3 point, float radius, float expires)> reserved = new();
        /// <summary>
        /// Layers used by every raycast and overlap here; Support then narrows hits to static
        /// ground.
        /// </summary>
        private static readonly int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle", "character", "character_net");
        /// <summary>
        /// The reason starts as shore and takes the last non-shore failure from Valid, so callers
        /// can tell water from space or ward denials. With neither a player nor a ship there are no
        /// centers and the result stays shore.
        /// </summary>
        internal static bool Search(Ship ship, Character c, long player, out Vector3 point, out string reason)
        {
            point = Vector3.zero; reason = "shore";
            Player disembarker = Player.GetPlayer(player);
            int admitted = 0;
            foreach (Vector3 center in disembarker ? ship ? new[] { disembarker.transform.position, ship.transform.position } : new[] { disembarker.transform.position } : ship ? new[] { ship.transform.position } : Array.Empty<Vector3>())
                for (float distance = 0; distance <= Plugin.ShoreRange.Value; distance++)
                {
                    // Widen rings with distance.
                    int samples = distance == 0 ? 1 : Mathf.Clamp(Mathf.CeilToInt(distance * 2f), 12, 48);
                    // Ring sizes: distance 0 casts 1 ray, distance 5 casts 12 (10 clamped up) and
                    // distance 30 casts 48 (60 clamped down). The admitted counter caps the total
                    // at 2000 rays across all centers and distances.
                    for (int s = 0; s < samples && admitted++ < 2000; s++)
                    {
                        float angle = s * Mathf.PI * 2f / samples;
                        // Rays start 25 above the center and reach 60 down, so ground as far as 35
                        // below the center is found.
                        Vector3 ray = center + new Vector3(Mathf.Cos(angle) * distance, 25, Mathf.Sin(angle) * distance);
                        // Hits are sorted nearest first, and only the first supporting hit within
                        // MaxSlope is tried before break moves on to the next sample.
                        foreach (RaycastHit hit in Physics.RaycastAll(ray, Vector3.down, 60, mask, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
                            if (Support(hit, ship) && Vector3.Angle(hit.normal, Vector3.up) <= Plugin.MaxSlope.Value)
                            {
                                // The point is lifted 0.05 above the surface; Valid's footing
                                // check takes that lift back off.
                                if (Valid(ship, c, hit.point + Vector3.up * .05f, player, out string nested)) { point = hit.point + Vector3.up * .05f; reason = ""; return true; }
                                if (nested != "shore") reason = nested;
                                break;
                            }
                    }
                }
            return false;
        }

        private static bool Support(RaycastHit hit, Ship ship)
        {
            // Ignore dynamic bodies, including the boat; terrain and pieces only.
            return hit.collider && !hit.collider.isTrigger && !hit.collider.GetComponentInParent<Ship>() && !hit.collider.GetComponentInParent<MangerFollower>()
                && !hit.collider.GetComponentInParent<Character>()
                && (!hit.rigidbody || hit.rigidbody.isKinematic)
                && (hit.collider.GetComponentInParent<Heightmap>() || hit.collider.GetComponentInParent<Piece>());
        }

        // The character's bounds decide clearance.
        internal static bool Valid(Ship ship, Character c, Vector3 p, long player, out string reason)
        {
            // Failures with no other key report space; the checks run in order: range, ward,
            // water, reservations, footing, clearance.
            reason = "space";
            // Within range means at most two units beyond ShoreRange, as measured by
            // Deck.Distance.
            if (!State.Finite(p) || ship && Deck.Distance(ship, p) > Plugin.ShoreRange.Value + 2) return false;
            if (!Integrations.Ward(player, p)) { reason = "denied"; return false; }
            Bounds bounds = Native.Envelope(c);
            float radius = bounds.extents.x, height = bounds.size.y, level = Floating.GetLiquidLevel(p);
            // A point within 0.08 of the liquid level counts as water.
            if (p.y <= level + .08f) { reason = "shore"; return false; }
            reserved.RemoveAll(x => x.expires < Time.realtimeSinceStartup);
            // Example: a reservation of radius 0.5 and a character radius of 0.6 block points
            // closer than 1.4.
            if (reserved.Any(x => Vector3.Distance(x.point, p) < x.radius + radius + .3f)) return false;
            // The center and four points at 0.8 of the radius each need supporting ground within
            // 0.35 of foot height, within MaxSlope and above liquid; each ray starts 0.8 up and is
            // 1.3 long.
            foreach (Vector3 offset in new[] { Vector3.zero, Vector3.right * radius * .8f, Vector3.left * radius * .8f, Vector3.forward * radius * .8f, Vector3.back * radius * .8f })
            {
                RaycastHit ground = Physics.RaycastAll(p + offset + Vector3.up * .8f, Vector3.down, 1.3f, mask, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance).FirstOrDefault(h => Support(h, ship));
                if (!ground.collider || Mathf.Abs(ground.point.y - (p.y - .05f)) > .35f || Vector3.Angle(ground.normal, Vector3.up) > Plugin.MaxSlope.Value || ground.point.y <= Floating.GetLiquidLevel(ground.point) + .05f) return false;
            }
            // The capsule spans from one radius above the feet to height minus radius, never below
            // one radius, all raised 0.08, so a short character gets a sphere.
            Vector3 bottom = p + Vector3.up * (radius + .08f), top = p + Vector3.up * (Mathf.Max(radius, height - radius) + .08f);
            foreach (Collider collider in Physics.OverlapCapsule(top, bottom, radius, mask, QueryTriggerInteraction.Ignore))
                if (collider.GetComponentInParent<Character>() != c && collider.bounds.max.y > p.y + .1f && !collider.GetComponentInParent<Heightmap>()) return false;
            reason = "";
            return true;
        }

        internal static void Reserve(Vector3 p, float r) => reserved.Add((p, r, Time.realtimeSinceStartup + 5f));

        /// <summary>
        /// Uses the first terrain or piece hit, skipping characters and ships, within half a unit
        /// above or below. Both the position and that hit must be above liquid, and the hit must
        /// lie within 0.35 vertically and within MaxSlope.
        /// </summary>
        internal static bool SafeBirth(Character c)
        {
            if (!c) return false;
            Vector3 p = c.transform.position;
            if (p.y <= Floating.GetLiquidLevel(p) + .08f) return false;
            foreach (RaycastHit hit in Physics.RaycastAll(p + Vector3.up * .5f, Vector3.down, 1f, mask, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
                if (hit.collider && !hit.collider.GetComponentInParent<Character>() && !hit.collider.GetComponentInParent<Ship>())
                    if (hit.collider.GetComponentInParent<Heightmap>() || hit.collider.GetComponentInParent<Piece>())
                        return Mathf.Abs(hit.point.y - p.y) < .35f && Vector3.Angle(hit.normal, Vector3.up) <= Plugin.MaxSlope.Value && hit.point.y > Floating.GetLiquidLevel(hit.point) + .05f;
            return false;
        }

        internal static void Clear() => reserved.Clear();
    }
}
