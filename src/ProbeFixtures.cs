using System.Linq;
using UnityEngine;

namespace Ellavex.Beastferry;

/// While enabled, measures how closely a passenger, its cage and the boat's trough follow a moving deck, and how far the
/// visible body leaves its cage through the sides or the roof.
[DefaultExecutionOrder(12000)]
internal sealed class MovingDeckCheck : MonoBehaviour
{
    internal Ship Ship;
    internal Character Animal;
    internal Vector3 Position;
    internal int Frames, Samples;
    internal float MaximumError, CageError, MangerError, EnclosureError;
    PawContact paws;

    void LateUpdate()
    {
        if (!Ship || !Animal) return;
        paws ??= new PawContact(Animal);
        Frames++; Samples += paws.Samples;
        Vector3 sole = Animal.transform.TransformPoint(Vector3.up * paws.SoleY());
        MaximumError = Mathf.Max(MaximumError, Vector3.Distance(sole, Ship.transform.TransformPoint(Position)));
        ZDO z = Animal.GetComponent<ZNetView>().GetZDO(); PassengerRecord record = State.Read(z);
        if (record != null)
        {
            Vector3 volume = z.GetVec3(State.CageVolume, record.Volume);
            Vector3 expected = record.Position + Quaternion.Euler(0, record.Yaw, 0) * z.GetVec3(State.CageCenter, Vector3.zero);
            Transform cage = Ship.GetComponentsInChildren<CageContacts>().Select(c => c.transform.parent).OrderBy(t => (t.localPosition - expected).sqrMagnitude).FirstOrDefault();
            if (cage) CageError = Mathf.Max(CageError, Vector3.Distance(cage.position, Ship.transform.TransformPoint(expected)));
            Bounds body = Native.VisualBounds(Animal);
            Quaternion berth = Quaternion.Inverse(Quaternion.Euler(0, record.Yaw, 0));
            foreach (float x in new[] { body.min.x, body.max.x }) foreach (float y in new[] { body.min.y, body.max.y }) foreach (float w in new[] { body.min.z, body.max.z })
            {
                Vector3 local = berth * (Ship.transform.InverseTransformPoint(Animal.transform.TransformPoint(new Vector3(x, y, w))) - expected);
                float outside = Mathf.Max(Mathf.Abs(local.x) - volume.x * .5f, Mathf.Abs(local.z) - volume.z * .5f, local.y - volume.y);
                EnclosureError = Mathf.Max(EnclosureError, outside);
            }
        }
        Container manger = Food.Manger(Ship);
        if (manger) MangerError = Mathf.Max(MangerError, Vector3.Distance(manger.transform.position, Ship.transform.TransformPoint(Food.Position(Ship))));
    }
}

/// While enabled, moves its ship's kinematic body around Origin through heave, pitch and roll each physics step.
internal sealed class WaveDriver : MonoBehaviour
{
    internal Rigidbody Body;
    internal Vector3 Origin;
    float started = -1;

    void FixedUpdate()
    {
        if (!Body) return;
        if (started < 0) started = Time.time;
        float t = Time.time - started;
        Body.position = Origin + Vector3.up * (1 + .35f * Mathf.Sin(t * 1.3f));
        Body.rotation = Quaternion.Euler(4 * Mathf.Sin(t * .9f), 0, 6 * Mathf.Sin(t * 1.1f));
    }
}

/// Marks the probes' enlarged floating test dock and keeps that unsupported floor standing while a probe runs.
internal sealed class DisposableDock : MonoBehaviour
{
    void Awake() { WearNTear wear = GetComponent<WearNTear>(); if (wear) wear.m_noSupportWear = false; }
}
