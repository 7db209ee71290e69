/*
 * Harmony patches that freeze tamed animals marked as aboard a boat in place and keep the boat and
 * animal records consistent. Ship and Character Awake hand matching objects to Transport, and
 * world shutdown tears it down. While aboard, the animals' AI, motion, tilt, attacks, mounting,
 * commands, transform sync and physics are suppressed. Births are postponed through a flag on the
 * animal's ZDO. GrowthScope and TransferGrowth together move the seat record from a growing young
 * animal to the character leveled during its growth update. PawContact finds the lowest foot point
 * of an animal's skinned mesh for posing it on deck.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Configs;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Ellavex.Beastferry
{
  [HarmonyPatch(typeof(InventoryGui), "Hide")]
  static class HidePassengers
  {
    [HarmonyPostfix] static void Postfix() { PassengerPanel.Close(); }
  }

  [HarmonyPatch(typeof(ZNetScene), "Shutdown")]
  static class WorldShutdown
  {
    /// <summary>
    /// A prefix, so transport teardown and the panel close happen before the game's own scene
    /// shutdown runs.
    /// </summary>
    [HarmonyPrefix]
    static void Prefix()
    {
      Plugin.Ending = true;
      Transport.End();
      PassengerPanel.Close();
    }
  }

  [HarmonyPatch(typeof(Ship), "Awake")]
  static class BoatSpawn
  {
    [HarmonyPostfix]
    static void Postfix(Ship __instance)
    {
      var view = __instance.GetComponent<ZNetView>();
      // Only ships with a valid network view and a boat profile are bound; every other ship is
      // left untouched.
      if (view && view.IsValid() && Native.BoatProfile(__instance) != null) Transport.Bind(__instance);
    }
  }

  [HarmonyPatch(typeof(Ship), "OnDestroyed")]
  static class Wreck
  {
    [HarmonyPrefix]
    static void Prefix(Ship __instance) { Transport.ShipDestroyed(__instance); }
  }

  [HarmonyPatch(typeof(Character), "Awake")]
  static class PassengerSpawn
  {
    [HarmonyPostfix]
    static void Postfix(Character __instance)
    {
      var view = __instance.GetComponent<ZNetView>();
      // A character whose stored state already says it is aboard is handed to Transport.Bind as
      // soon as it awakes.
      if (view && view.IsValid() && State.Aboard(__instance)) Transport.Bind(__instance);
    }
  }

  [HarmonyPatch(typeof(Character), "CustomFixedUpdate")]
  static class PassengerGroundAnimation
  {
    [HarmonyPostfix]
    static void Postfix(Character __instance)
    {
      // This is a postfix, so the ground pose is applied after the game's own update for this
      // frame.
      if (!State.Aboard(__instance)) return;
      var passenger = __instance.GetComponent<Passenger>();
      if (passenger) passenger.GroundPose();
    }
  }

  [HarmonyPatch(typeof(ZSyncAnimation), "CustomFixedUpdate")]
  static class PassengerSyncedAnimation
  {
    [HarmonyPostfix]
    static void Postfix(ZSyncAnimation __instance)
    {
      if (!State.Aboard(__instance)) return;
      var passenger = __instance.GetComponent<Passenger>();
      if (passenger) passenger.GroundPose();
    }
  }

  [HarmonyPatch]
  static class StopLocomotion
  {
    /// <summary>
    /// Non-virtual delegate to the base BaseAI.UpdateAI. With virtualCall false it cannot dispatch
    /// back into the patched MonsterAI or AnimalAI override. That lets base housekeeping keep
    /// running for aboard animals whose derived update is skipped.
    /// </summary>
    private static readonly System.Func<BaseAI, float, bool> Housekeeping =
      AccessTools.MethodDelegate<System.Func<BaseAI, float, bool>>(
        AccessTools.Method(typeof(BaseAI), "UpdateAI"), virtualCall: false, delegateArgs: new[] { typeof(BaseAI), typeof(float) });

    [HarmonyTargetMethods]
    static IEnumerable<System.Reflection.MethodBase> Targets()
    {
      yield return AccessTools.Method(typeof(MonsterAI), "UpdateAI");
      yield return AccessTools.Method(typeof(AnimalAI), "UpdateAI");
      yield return AccessTools.Method(typeof(Character), "UpdateMotion");
      yield return AccessTools.Method(typeof(Character), "UpdateGroundTilt");
      // The optional type is patched only when it is loaded. DeclaredMethod returns null unless
      // that type declares its own UpdateAI, so an inherited method is never yielded twice.
      var letMeTame = AccessTools.TypeByName("LetMeTameYou.LMTY_AnimalAI");
      var method = letMeTame == null ? null : AccessTools.DeclaredMethod(letMeTame, "UpdateAI");
      if (method != null) yield return method;
    }

    /// <summary>
    /// Priority 900 runs ahead of default-priority prefixes. Returning false skips the original for
    /// aboard objects. __instance is typed as Component because the targets mix AI and Character
    /// methods.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(900)]
    static bool Prefix(Component __instance, float dt)
    {
      if (!State.Aboard(__instance)) return true;
      if (__instance is BaseAI ai) Housekeeping(ai, dt);
      return false;
    }
  }

  [HarmonyPatch(typeof(Humanoid), "StartAttack")]
  static class StopAttack
  {
    [HarmonyPrefix]
    [HarmonyPriority(900)]
    static bool Prefix(Humanoid __instance, ref bool __result)
    {
      if (!State.Aboard(__instance)) return true;
      // Setting the result to false tells the caller no attack started.
      __result = false;
      return false;
    }
  }

  [HarmonyPatch(typeof(Sadle), "Interact")]
  static class StopMount
  {
    [HarmonyPrefix]
    [HarmonyPriority(1000)]
    static bool Prefix(Sadle __instance, ref bool __result)
    {
      // Priority 1000 puts this ahead of other saddle prefixes. Riding is refused with a centered
      // message for the local player.
      if (!State.Aboard(__instance.GetCharacter())) return true;
      __result = false;
      if (Player.m_localPlayer)
        Player.m_localPlayer.Message(MessageHud.MessageType.Center, Text.Get("aboard"));
      return false;
    }
  }

  [HarmonyPatch(typeof(ZSyncTransform), "ClientSync")]
  static class RelativePosition
  {
    [HarmonyPrefix]
    static bool Prefix(ZSyncTransform __instance)
    {
      // Both the aboard check and the manger check must be false for the game's normal client sync
      // to run.
      return !State.Aboard(__instance) && !Food.AttachedManger(__instance);
    }
  }

  [HarmonyPatch(typeof(ZSyncTransform), "OwnerSync")]
  static class RelativeOwnerSync
  {
    [HarmonyPrefix]
    static bool Prefix(ZSyncTransform __instance)
    {
      return !State.Aboard(__instance) && !Food.AttachedManger(__instance);
    }
  }

  [HarmonyPatch(typeof(Character), "UpdateLayer")]
  static class HoldPhysics
  {
    [HarmonyPostfix]
    static void Postfix(Character __instance)
    {
      if (!State.Aboard(__instance)) return;
      var body = __instance.GetComponent<Rigidbody>();
      if (body)
      {
        // Reapplied after every UpdateLayer call while aboard, so the rigidbody stays kinematic
        // and gravity-free.
        body.isKinematic = true;
        body.useGravity = false;
      }
    }
  }

  [HarmonyPatch(typeof(Tameable), "RPC_Command")]
  static class KeepOrders
  {
    /// <summary>
    /// Tame commands are dropped entirely while the animal is aboard.
    /// </summary>
    [HarmonyPrefix]
    static bool Prefix(Tameable __instance) { return !State.Aboard(__instance); }
  }

  [HarmonyPatch(typeof(Procreation), "Procreate")]
  static class DeferBirth
  {
    [HarmonyPrefix]
    [HarmonyPriority(900)]
    static bool Prefix(Procreation __instance)
    {
      // Off the boat, a birth flagged earlier is held back while the animal is pregnant and
      // Landing.SafeBirth says no. Only the owner clears the flag; other peers run the original
      // with the flag still set.
      if (!State.Aboard(__instance))
      {
        var owner = __instance.GetComponent<ZNetView>();
        if (owner && owner.IsValid() && owner.GetZDO().GetBool(State.Birth))
        {
          if (owner.GetZDO().GetLong(ZDOVars.s_pregnant, 0L) != 0L &&
              !Landing.SafeBirth(__instance.GetComponent<Character>()))
            return false;
          if (owner.IsOwner()) owner.GetZDO().Set(State.Birth, false);
        }
        return true;
      }
      // Aboard, the original never runs. The owner mirrors IsDue into the Birth flag and writes
      // only when the value changes. For example, due true with flag false sets the flag, which
      // the branch above then handles after landing.
      var view = __instance.GetComponent<ZNetView>();
      if (view && view.IsValid() && view.IsOwner())
      {
        var due = (bool)AccessTools.Method(typeof(Procreation), "IsDue")
          .Invoke(__instance, Array.Empty<object>());
        if (due != view.GetZDO().GetBool(State.Birth))
          view.GetZDO().Set(State.Birth, due);
      }
      return false;
    }
  }

  [HarmonyPatch(typeof(Procreation), "MakePregnant")]
  static class NoNewPregnancy
  {
    [HarmonyPrefix]
    [HarmonyPriority(900)]
    static bool Prefix(Procreation __instance) { return !State.Aboard(__instance); }
  }

  [HarmonyPatch(typeof(Procreation), "ReadyForProcreation")]
  static class NoTransportPartner
  {
    [HarmonyPostfix]
    static void Postfix(Procreation __instance, ref bool __result)
    {
      // An aboard animal is never reported as ready, so nearby animals cannot pair with it.
      if (State.Aboard(__instance)) __result = false;
    }
  }

  [HarmonyPatch(typeof(Growup), "GrowUpdate")]
  static class GrowthScope
  {
    /// <summary>
    /// Holds the Growup whose GrowUpdate is currently running on this thread. The prefix saves the
    /// previous value in __state, and the finalizer restores it even when the update throws.
    /// </summary>
    [ThreadStatic] internal static Growup Growing;

    [HarmonyPrefix]
    static bool Prefix(Growup __instance, out Growup __state)
    {
      __state = Growing;
      if (State.Aboard(__instance))
      {
        // Growth of an aboard animal proceeds only on the server while neither the inventory
        // integration nor Food reports the character busy. Otherwise the update is skipped and
        // Growing is left unchanged.
        if (!ZNet.instance || !ZNet.instance.IsServer() ||
            Integrations.InventoryBusy(__instance.GetComponent<Character>()) ||
            Food.Busy(__instance.GetComponent<Character>()))
          return false;
      }
      Growing = __instance;
      return true;
    }

    [HarmonyFinalizer]
    static Exception Finalizer(Exception __exception, Growup __state)
    {
      Growing = __state;
      return __exception;
    }
  }

  [HarmonyPatch(typeof(Character), "SetLevel")]
  static class TransferGrowth
  {
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    static void Postfix(Character __instance)
    {
      var source = GrowthScope.Growing;
      // Acts only for a different object leveled while an aboard Growup is growing on the server.
      // Leveling the growing animal itself is ignored.
      if (!source || source.gameObject == __instance.gameObject ||
          !State.Aboard(source) || !ZNet.instance || !ZNet.instance.IsServer()) return;
      var old = source.GetComponent<ZNetView>();
      var adult = __instance.GetComponent<ZNetView>();
      if (!old || !old.IsValid() || !adult || !adult.IsValid()) return;
      var record = State.Read(old.GetZDO());
      if (record == null) return;

      // The tamed name and its author are carried over to the new character inside State.Write.
      State.Write(adult.GetZDO(), () =>
      {
        adult.GetZDO().Set(ZDOVars.s_tamedName, old.GetZDO().GetString(ZDOVars.s_tamedName, ""));
        adult.GetZDO().Set(ZDOVars.s_tamedNameAuthor, old.GetZDO().GetString(ZDOVars.s_tamedNameAuthor, ""));
      });
      State.Set(adult.GetZDO(), record);
      State.Write(adult.GetZDO(), () => adult.GetZDO().Set(State.LayoutRevision, 0));
      var boat = ZDOMan.instance.GetZDO(record.Boat);
      if (boat != null)
      {
        PersistentLinks.AttachAnimal(adult.GetZDO(), boat);
        var map = State.Occupants(boat);
        // The seat is reassigned only if the slot still holds the young animal's id. For example,
        // slot 2 mapping to the old id becomes the adult's id; if another animal took slot 2, the
        // map is left alone.
        if (map.TryGetValue(record.Slot, out var id) && id == old.GetZDO().m_uid)
        {
          map[record.Slot] = adult.GetZDO().m_uid;
          State.WriteSeats(boat, map);
        }
      }
      // Clearing the young animal's record means it no longer counts as aboard, before the adult
      // is bound and refreshed.
      State.Set(old.GetZDO(), null);
      Transport.Bind(__instance).Refresh();
    }
  }

  [HarmonyPatch(typeof(Character), "OnDeath")]
  static class PassengerDeath
  {
    [HarmonyPrefix]
    [HarmonyPriority(Priority.Last)]
    static void Prefix(Character __instance)
    {
      // The local release runs on every peer. Seat and record cleanup runs only on the server.
      var passenger = __instance.GetComponent<Passenger>();
      if (passenger) passenger.ReleaseLocal();
      if (!ZNet.instance || !ZNet.instance.IsServer()) return;
      var view = __instance.GetComponent<ZNetView>();
      if (!view || !view.IsValid()) return;
      var record = State.Read(view.GetZDO());
      if (record == null) return;
      var boat = ZDOMan.instance.GetZDO(record.Boat);
      if (boat != null)
      {
        var map = State.Occupants(boat);
        map.Remove(record.Slot);
        State.WriteSeats(boat, map);
      }
      State.Set(view.GetZDO(), null);
    }
  }

  [HarmonyPatch(typeof(Tameable), "GetHoverText")]
  static class AboardHint
  {
    [HarmonyPostfix]
    static void Postfix(Tameable __instance, ref string __result)
    {
      if (State.Aboard(__instance)) __result += "\n" + Text.Get("aboard");
    }
  }

  /// <summary>
  /// Caches vertices whose foot, toe or hoof bone weights sum to at least 0.7. For example, 0.5
  /// foot plus 0.3 toe gives 0.8 and is kept, while 0.6 foot alone is dropped. Each SoleY call
  /// re-skins only those vertices.
  /// </summary>
  sealed class PawContact
  {
    private sealed class Skin
    {
      internal SkinnedMeshRenderer Renderer;
      internal Vector3[] Points = Array.Empty<Vector3>();
      internal BoneWeight[] Weights = Array.Empty<BoneWeight>();
      internal Transform[] Bones = Array.Empty<Transform>();
      internal Matrix4x4[] Bind = Array.Empty<Matrix4x4>();
      internal Matrix4x4[] Matrices = Array.Empty<Matrix4x4>();
    }

    private readonly Character animal;
    private readonly List<Skin> skins = new List<Skin>();
    private readonly Transform visual;
    private readonly Vector3 fallbackPoint;

    internal int Samples { get; private set; }

    internal PawContact(Character character)
    {
      animal = character;
      foreach (var renderer in character.GetComponentsInChildren<SkinnedMeshRenderer>())
      {
        var mesh = renderer.sharedMesh;
        if (!mesh) continue;
        var topology = SkinTopology.Read(mesh);
        var source = topology.Points;
        var influences = topology.Weights;
        var renderBones = renderer.bones;
        var feet = new List<Vector3>();
        var weights = new List<BoneWeight>();
        for (var i = 0; i < source.Length && i < influences.Length; i++)
        {
          var weight = influences[i];
          if (Foot(renderBones, weight.boneIndex0, weight.weight0) +
              Foot(renderBones, weight.boneIndex1, weight.weight1) +
              Foot(renderBones, weight.boneIndex2, weight.weight2) +
              Foot(renderBones, weight.boneIndex3, weight.weight3) < 0.7f) continue;
          feet.Add(source[i]);
          weights.Add(weight);
        }
        // Renderers with no foot vertices are not stored.
        if (feet.Count == 0) continue;
        skins.Add(new Skin
        {
          Renderer = renderer,
          Points = feet.ToArray(),
          Weights = weights.ToArray(),
          Bones = renderBones,
          Bind = mesh.bindposes,
          Matrices = new Matrix4x4[renderBones.Length]
        });
        Samples += feet.Count;
      }
      visual = Native.Presentation(character);
      // With no foot samples, the bottom of the visual bounds is stored in the visual's local
      // space so the fallback follows the visual transform.
      fallbackPoint = Samples == 0 && visual
        ? visual.InverseTransformPoint(character.transform.TransformPoint(
          Vector3.up * Native.VisualBounds(character, null, null, false).min.y))
        : Vector3.zero;
    }

    private static float Foot(Transform[] bones, int i, float weight)
    {
      // Out-of-range indices, missing bones and non-positive weights contribute nothing. Name
      // matching ignores case.
      if (weight <= 0f || i >= bones.Length || !bones[i]) return 0f;
      var name = bones[i].name;
      return name.IndexOf("Foot", StringComparison.OrdinalIgnoreCase) >= 0 ||
        name.IndexOf("Toe", StringComparison.OrdinalIgnoreCase) >= 0 ||
        name.IndexOf("Hoof", StringComparison.OrdinalIgnoreCase) >= 0 ? weight : 0f;
    }

    internal float SoleY()
    {
      var lowest = float.PositiveInfinity;
      var rootInverse = animal.transform.worldToLocalMatrix;
      foreach (var skin in skins)
      {
        var renderer = skin.Renderer;
        // Disabled or inactive renderers are skipped, so they cannot lower the result.
        if (!renderer || !renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
        for (var i = 0; i < skin.Bones.Length && i < skin.Bind.Length; i++)
          if (skin.Bones[i]) skin.Matrices[i] = rootInverse * skin.Bones[i].localToWorldMatrix * skin.Bind[i];
        for (var i = 0; i < skin.Points.Length; i++)
        {
          var weight = skin.Weights[i];
          var source = skin.Points[i];
          // Linear blend skinning: weight0 is always applied, and the other three influences only
          // when positive.
          var rendered = skin.Matrices[weight.boneIndex0].MultiplyPoint3x4(source) * weight.weight0;
          if (weight.weight1 > 0f)
            rendered += skin.Matrices[weight.boneIndex1].MultiplyPoint3x4(source) * weight.weight1;
          if (weight.weight2 > 0f)
            rendered += skin.Matrices[weight.boneIndex2].MultiplyPoint3x4(source) * weight.weight2;
          if (weight.weight3 > 0f)
            rendered += skin.Matrices[weight.boneIndex3].MultiplyPoint3x4(source) * weight.weight3;
          lowest = Mathf.Min(lowest, rendered.y);
        }
      }
      // Infinity means no vertex was evaluated. The cached fallback point is used, or 0 when there
      // is no visual.
      return float.IsInfinity(lowest)
        ? (!visual ? 0f : animal.transform.InverseTransformPoint(
            visual.TransformPoint(fallbackPoint)).y)
        : lowest;
    }
  }
}
