/*
 * Copies the boat's rendered hull meshes into a hidden set of static, non-convex mesh colliders
 * and finds the deck surface under a boat-local point by raycasting down into that copy. Prepare
 * must run before Try and builds the copy only once per component. Each collider is placed at its
 * mesh's pose relative to the boat, so the proxy's local space matches the boat's local space. Try
 * takes and returns boat-local positions, and OnDestroy removes the proxy.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Ellavex.Beastferry;

/// Builds a hidden static proxy of the hull's render meshes for deck surface queries.
internal sealed class HullSurface : MonoBehaviour
{
    readonly List<MeshCollider> surfaces = new();
    GameObject proxy;
    internal void Prepare(Transform boat)
    {
        if (proxy) return;
        WearNTear wear = boat.GetComponent<WearNTear>();
        Transform source = wear && wear.m_new ? wear.m_new.transform : null;
        if (!source) return;
        proxy = new GameObject("Beastferry hull query") { hideFlags = HideFlags.HideAndDontSave };
        // Try converts in and out through proxy.transform, so this world offset cancels out of
        // every result.
        proxy.transform.position = new Vector3(10000f, 10000f, 10000f);
        foreach (MeshFilter filter in source.GetComponentsInChildren<MeshFilter>(true))
        {
            // Skips meshes with no renderer or no mesh, and any mesh under a Container.
            if (!filter.GetComponent<MeshRenderer>() || !filter.sharedMesh || filter.GetComponentInParent<Container>()) continue;
            // Layer 2 is Unity's built-in Ignore Raycast layer, so scene-wide queries skip these
            // colliders. Try's per-collider Raycast still hits them.
            var child = new GameObject("Render hull triangles") { layer = 2 };
            child.transform.SetParent(proxy.transform, false);
            child.transform.localPosition = boat.InverseTransformPoint(filter.transform.position);
            child.transform.localRotation = Quaternion.Inverse(boat.rotation) * filter.transform.rotation;
            // Scale is divided per axis by the boat's scale; a mesh at world scale (2,1,1) on a
            // boat at (2,1,1) gets local scale (1,1,1).
            child.transform.localScale = new Vector3(filter.transform.lossyScale.x / boat.lossyScale.x,
                filter.transform.lossyScale.y / boat.lossyScale.y, filter.transform.lossyScale.z / boat.lossyScale.z);
            MeshCollider collider = child.AddComponent<MeshCollider>();
            collider.sharedMesh = filter.sharedMesh; collider.convex = false;
            surfaces.Add(collider);
        }
        Physics.SyncTransforms(); // newly added colliders are not always present to same-frame queries
    }
    internal bool Try(Vector3 proposed, out Vector3 surface)
    {
        surface = proposed;
        if (!proxy) return false;
        bool found = false; float best = float.PositiveInfinity;
        // The ray starts 6 units above the point and runs 12, so it covers surfaces within 6 units
        // up or down. The proxy has no rotation or scale, so these are boat units.
        Ray ray = new(proxy.transform.TransformPoint(proposed + Vector3.up * 6f), Vector3.down);
        foreach (MeshCollider collider in surfaces)
        {
            // Rejects faces whose normal has an up component under 0.6, which are steeper than
            // about 53 degrees.
            if (!collider.Raycast(ray, out RaycastHit hit, 12f) || hit.normal.y < .6f) continue;
            Vector3 local = proxy.transform.InverseTransformPoint(hit.point);
            float gap = Mathf.Abs(local.y - proposed.y);
            // Keeps the hit nearest in height to the proposed point. With proposed y=1 and hits at
            // 2.5 and 0.8, 0.8 wins and 0.805 is returned.
            if (gap >= best) continue;
            best = gap; surface = new Vector3(proposed.x, local.y + .005f, proposed.z); found = true;
        }
        return found;
    }
    void OnDestroy() { if (proxy) Object.Destroy(proxy); }
}
