// Stand-in for Valheim's creatures (assembly_valheim, global namespace): Character, Humanoid, Player, the AI that
// follows a target, taming and hunger, procreation, growing up and the saddle. Plain rules, written from their callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Minimal creature classes: Character keeps a shared static list of every awake character, walks
/// and falls by moving its transform, and keeps health, taming, level and rider in the ZDO; the AIs
/// steer it through SetMoveDir, Tameable toggles following by RPC, Procreation and Growup spawn
/// offspring and adults, and Sadle records a rider.
/// </summary>
public interface Hoverable { string GetHoverText(); string GetHoverName(); }
public interface Interactable { bool Interact(Humanoid user, bool hold, bool alt); bool UseItem(Humanoid user, ItemDrop.ItemData item); }

public class MessageHud : MonoBehaviour {
  public enum MessageType { TopLeft = 1, Center = 2 }
  public static MessageHud instance;
  public TMPro.TMP_Text m_messageCenterText;
  void Awake() => instance = this;
  /// <summary>
  /// A TopLeft message is dropped in this stub, unlike the game, which lists it in the top-left
  /// corner of the screen.
  /// </summary>
  public void ShowMessage(MessageType type, string text) { if (type == MessageType.Center && m_messageCenterText) m_messageCenterText.text = Localization.instance?.Localize(text) ?? text; }
}

public class Character : MonoBehaviour, Hoverable {
  static readonly List<Character> s_characters = new();
  public string m_name = "";
  public float m_health = 100, m_speed = 2;
  protected ZNetView m_nview;
  protected Rigidbody m_body;
  protected Vector3 m_moveDir;
  protected bool m_run, m_dead;
  public static List<Character> GetAllCharacters() => s_characters;
  [MethodImpl(MethodImplOptions.NoInlining)]
  protected virtual void Awake() {
    m_nview = GetComponent<ZNetView>(); m_body = GetComponent<Rigidbody>(); s_characters.Add(this);
    if (m_nview && m_nview.IsValid() && m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime, 0) == 0 && ZNet.instance) m_nview.GetZDO().Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks);
  }
  protected virtual void OnDestroy() => s_characters.Remove(this);
  void FixedUpdate() => CustomFixedUpdate(Time.fixedDeltaTime);
  [MethodImpl(MethodImplOptions.NoInlining)]
  public void CustomFixedUpdate(float fixedDeltaTime) {
    if (!m_nview || !m_nview.IsValid() || m_dead) return;
    if (m_nview.IsOwner() && GetHealth() <= 0) { OnDeath(); return; }
    UpdateLayer(); UpdateMotion(fixedDeltaTime); UpdateGroundTilt(fixedDeltaTime);
  }
  [MethodImpl(MethodImplOptions.NoInlining)]
  void UpdateLayer() { int layer = LayerMask.NameToLayer(IsPlayer() ? "character" : "character_net"); if (gameObject.layer != layer) gameObject.layer = layer; }
  /// Walks along the move direction, stepping up onto ground below its head, and lets an unheld body fall onto ground or float at the water surface.
  [MethodImpl(MethodImplOptions.NoInlining)]
  void UpdateMotion(float dt) {
    if (m_body && m_body.isKinematic) return;
    var p = transform.position + m_moveDir * (m_run ? m_speed * 2 : m_speed) * dt;
    if (!m_body || m_body.useGravity) {
      float water = Floating.GetLiquidLevel(p), ground = GroundBelow(p);
      float floor = Math.Max(ground, water - GetHeight() * .5f);
      p.y = p.y - floor > .05f ? Math.Max(floor, p.y - 9.81f * dt) : floor;
    }
    // The stub sets the transform directly instead of driving the rigidbody's velocity as the
    // game's character does.
    transform.position = p;
  }
  [MethodImpl(MethodImplOptions.NoInlining)]
  void UpdateGroundTilt(float dt) { if (IsPlayer()) return; var e = transform.eulerAngles; if (Math.Abs(e.x) > .01f && Math.Abs(e.x - 360) > .01f || Math.Abs(e.z) > .01f && Math.Abs(e.z - 360) > .01f) transform.rotation = Quaternion.Euler(0, e.y, 0); }
  float GroundBelow(Vector3 p) {
    float best = float.NegativeInfinity;
    foreach (var hit in Physics.RaycastAll(p + Vector3.up * (GetHeight() + .5f), Vector3.down, 200, LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle"), QueryTriggerInteraction.Ignore))
      if (!hit.collider.transform.IsChildOf(transform)) best = Math.Max(best, hit.point.y);
    return best;
  }
  [MethodImpl(MethodImplOptions.NoInlining)]
  protected virtual void OnDeath() { m_dead = true; if (m_nview.IsOwner() && ZNetScene.instance) ZNetScene.instance.Destroy(gameObject); }
  public virtual bool IsPlayer() => false;
  public bool IsDead() => m_dead || !this;
  public bool IsTamed() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_tamed, false);
  public void SetTamed(bool tamed) { if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed); }
  public bool HaveRider() { var s = GetComponentInChildren<Sadle>(); return s && s.HaveValidUser(); }
  public virtual bool InAttack() => false;
  public ZDOID GetZDOID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
  public virtual string GetHoverName() { var named = m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_tamedName, "") : ""; return named.Length > 0 ? named : Localization.instance?.Localize(m_name) ?? m_name; }
  public virtual string GetHoverText() { var t = GetComponent<Tameable>(); return t ? t.GetHoverText() : GetHoverName(); }
  public float GetHealth() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth()) : m_health;
  public float GetMaxHealth() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, m_health) : m_health;
  public void SetRun(bool run) => m_run = run;
  public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
  public float GetRadius() { var c = GetComponent<CapsuleCollider>(); return c ? c.radius : .5f; }
  public float GetHeight() { var c = GetComponent<CapsuleCollider>(); return c ? c.height : 2; }
  public Vector3 GetEyePoint() => transform.position + Vector3.up * GetHeight() * .9f;
  [MethodImpl(MethodImplOptions.NoInlining)]
  public void SetLevel(int level) { if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_level, level); }
  public int GetLevel() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_level, 1) : 1;
  public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
}

public class Humanoid : Character {
  protected Inventory m_inventory;
  float attackUntil;
  protected override void Awake() { base.Awake(); m_inventory = new Inventory("Inventory", null, 8, 4); }
  public Inventory GetInventory() => m_inventory;
  [MethodImpl(MethodImplOptions.NoInlining)]
  public bool StartAttack(Character target, bool secondaryAttack) { if (InAttack()) return false; attackUntil = Time.time + 1; return true; }
  public override bool InAttack() => Time.time < attackUntil;
}

public class Player : Humanoid {
  public static Player m_localPlayer;
  static readonly List<Player> s_players = new();
  long m_playerID; string m_playerName = "";
  bool m_godMode, m_intro;
  protected override void Awake() { base.Awake(); s_players.Add(this); }
  protected override void OnDestroy() { base.OnDestroy(); s_players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; }
  internal void SetIdentity(long id, string name) { m_playerID = id; m_playerName = name; if (m_nview.IsValid()) { m_nview.GetZDO().Set(ZDOVars.s_playerID, id); m_nview.GetZDO().Set(ZDOVars.s_playerName, name); } }
  public override bool IsPlayer() => true;
  public long GetPlayerID() => m_playerID;
  public string GetPlayerName() => m_playerName;
  public static Player GetPlayer(long playerID) => s_players.FirstOrDefault(p => p && p.m_playerID == playerID);
  public static List<Player> GetAllPlayers() => s_players;
  /// <summary>
  /// Always false in this stub; the game reports true while the player is teleporting.
  /// </summary>
  public bool IsTeleporting() => false;
  public void SetIntro(bool intro) => m_intro = intro;
  void SetGodMode(bool godMode) => m_godMode = godMode;
  /// What the player looks at: the nearest collider along the view within reach, the game's interact distance of 5 m.
  public GameObject GetHoverObject() {
    foreach (var hit in Physics.RaycastAll(GetEyePoint(), transform.forward, 5, -1, QueryTriggerInteraction.Collide).OrderBy(h => h.distance)) {
      if (hit.collider.transform.IsChildOf(transform)) continue;
      return hit.collider.gameObject;
    }
    return null;
  }
  public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { if (this == m_localPlayer && MessageHud.instance) MessageHud.instance.ShowMessage(type, msg); }
}

public class BaseAI : MonoBehaviour {
  protected ZNetView m_nview;
  protected Character m_character;
  protected virtual void Awake() { m_nview = GetComponent<ZNetView>(); m_character = GetComponent<Character>(); }
  void FixedUpdate() { if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) UpdateAI(Time.fixedDeltaTime); }
  /// Housekeeping every AI needs: an idle creature stands still.
  [MethodImpl(MethodImplOptions.NoInlining)]
  public virtual bool UpdateAI(float dt) { m_character.SetMoveDir(Vector3.zero); return true; }
  public void StopMoving() => m_character.SetMoveDir(Vector3.zero);
  public virtual bool IsSleeping() => false;
}

public class MonsterAI : BaseAI {
  public List<ItemDrop> m_consumeItems = new();
  public bool m_sleeping;
  GameObject m_follow; Character m_targetCreature;
  protected override void Awake() { base.Awake(); m_nview.Register("RPC_Wakeup", sender => { m_sleeping = false; if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_sleeping, false); }); }
  public GameObject GetFollowTarget() => m_follow;
  public void SetFollowTarget(GameObject target) => m_follow = target;
  /// Only the stand-in has this: the creature it fights (the game picks it from what it sees or what hit it).
  public void SetTarget(Character target) => m_targetCreature = target;
  public override bool IsSleeping() => m_sleeping;
  /// Attacks its target within two metres, else walks toward the follow target until it is within three metres.
  [MethodImpl(MethodImplOptions.NoInlining)]
  public override bool UpdateAI(float dt) {
    base.UpdateAI(dt);
    if (m_targetCreature && !m_targetCreature.IsDead() && m_character is Humanoid h && Vector3.Distance(m_targetCreature.transform.position, transform.position) <= 2) { h.StartAttack(m_targetCreature, false); return true; }
    if (m_sleeping || !m_follow) return true;
    var d = m_follow.transform.position - transform.position; d.y = 0;
    if (d.magnitude > 3) { m_character.SetMoveDir(d.normalized); transform.rotation = Quaternion.LookRotation(d); }
    return true;
  }
}

public class AnimalAI : BaseAI {
  [MethodImpl(MethodImplOptions.NoInlining)]
  public override bool UpdateAI(float dt) => base.UpdateAI(dt);
}

public class Tameable : MonoBehaviour, Interactable {
  public float m_fedDuration = 30;
  ZNetView m_nview; Character m_character;
  void Awake() { m_nview = GetComponent<ZNetView>(); m_character = GetComponent<Character>(); if (m_nview.IsValid()) m_nview.Register<ZDOID>("Command", (s, user) => RPC_Command(s, user, true)); }
  public bool IsHungry() {
    if (!m_nview || !m_nview.IsValid() || !ZNet.instance) return false;
    var last = new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_tameLastFeeding, 0));
    return (ZNet.instance.GetTime() - last).TotalSeconds > m_fedDuration;
  }
  void OnConsumedItem(ItemDrop item) { if (m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks); }
  void SetSaddle(bool enabled) { if (m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_haveSaddleHash, enabled); }
  [MethodImpl(MethodImplOptions.NoInlining)]
  public string GetHoverText() => m_character.GetHoverName() + (m_character.IsTamed() ? " ( Tame" + (IsHungry() ? ", Hungry" : "") + " )" : "");
  public bool Interact(Humanoid user, bool hold, bool alt) { if (hold || !m_character.IsTamed()) return false; m_nview.InvokeRPC("Command", user.GetZDOID()); return true; }
  public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
  /// An order: a tamed animal starts following the player who gave it, or stops when it already did.
  [MethodImpl(MethodImplOptions.NoInlining)]
  void RPC_Command(long sender, ZDOID characterID, bool message) {
    var ai = GetComponent<MonsterAI>(); var user = ZNetScene.instance.FindInstance(characterID); if (!ai || !user) return;
    var player = user.GetComponent<Player>();
    if (ai.GetFollowTarget() == user) { ai.SetFollowTarget(null); m_nview.GetZDO().Set(ZDOVars.s_follow, ""); }
    else { ai.SetFollowTarget(user); m_nview.GetZDO().Set(ZDOVars.s_follow, player ? player.GetPlayerName() : ""); }
  }
}

public class Procreation : MonoBehaviour {
  public float m_updateInterval = 10, m_pregnancyDuration = 60, m_partnerCheckRange = 4;
  public GameObject m_offspring;
  ZNetView m_nview; Character m_character;
  void Awake() { m_nview = GetComponent<ZNetView>(); m_character = GetComponent<Character>(); }
  void Start() => InvokeRepeating("Procreate", m_updateInterval, m_updateInterval);
  /// A due mother gives birth beside her; a ready animal with a ready partner of its kind nearby becomes pregnant.
  [MethodImpl(MethodImplOptions.NoInlining)]
  void Procreate() {
    if (!m_nview.IsValid() || !m_nview.IsOwner() || !m_character.IsTamed()) return;
    if (IsPregnant()) {
      if (!IsDue()) return;
      m_nview.GetZDO().Set(ZDOVars.s_pregnant, 0L);
      var child = Instantiate(m_offspring ? m_offspring : ZNetScene.instance.GetPrefab(Utils.GetPrefabName(gameObject)), transform.position + transform.forward * -2, transform.rotation).GetComponent<Character>();
      if (child) child.SetTamed(true);
      return;
    }
    if (!ReadyForProcreation()) return;
    string kind = Utils.GetPrefabName(gameObject);
    // One ready partner in range makes the animal pregnant at the first check here; the game also
    // gathers love points over several checks and caps how many creatures may be nearby.
    if (Character.GetAllCharacters().Any(c => c && c != m_character && Utils.GetPrefabName(c.gameObject) == kind && Vector3.Distance(c.transform.position, transform.position) <= m_partnerCheckRange && c.GetComponent<Procreation>() is { } mate && mate.ReadyForProcreation())) MakePregnant();
  }
  [MethodImpl(MethodImplOptions.NoInlining)]
  void MakePregnant() => m_nview.GetZDO().Set(ZDOVars.s_pregnant, ZNet.instance.GetTime().Ticks);
  [MethodImpl(MethodImplOptions.NoInlining)]
  bool ReadyForProcreation() { var t = GetComponent<Tameable>(); return m_character.IsTamed() && !IsPregnant() && t && !t.IsHungry(); }
  bool IsPregnant() => m_nview.GetZDO().GetLong(ZDOVars.s_pregnant, 0) != 0;
  bool IsDue() => IsPregnant() && (ZNet.instance.GetTime() - new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_pregnant, 0))).TotalSeconds > m_pregnancyDuration;
}

public class Growup : MonoBehaviour {
  public float m_growTime = 60;
  public GameObject m_grownPrefab;
  ZNetView m_nview;
  void Awake() => m_nview = GetComponent<ZNetView>();
  void Start() => InvokeRepeating("GrowUpdate", 1, 1);
  /// Once old enough, the juvenile is replaced by the adult at its place, tamed as it was, at its level.
  [MethodImpl(MethodImplOptions.NoInlining)]
  void GrowUpdate() {
    if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
    var age = (ZNet.instance.GetTime() - new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime, 0))).TotalSeconds;
    if (age < m_growTime) return;
    var me = GetComponent<Character>();
    var adult = Instantiate(m_grownPrefab, transform.position, transform.rotation).GetComponent<Character>();
    if (me && me.IsTamed()) adult.SetTamed(true);
    adult.SetLevel(me ? me.GetLevel() : 1);
    ZNetScene.instance.Destroy(gameObject);
  }
}

public class Sadle : MonoBehaviour, Interactable, Hoverable {
  Character m_character; ZNetView m_nview;
  void Awake() { m_character = GetComponentInParent<Character>(); m_nview = GetComponentInParent<ZNetView>(); }
  public Character GetCharacter() => m_character;
  public bool HaveValidUser() { long user = m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_rider, 0) : 0; return user != 0 && Player.GetAllPlayers().Any(p => p && p.GetPlayerID() == user && !p.IsDead()); }
  /// Mounts the tamed animal: the rider is kept in the animal's ZDO; using it again dismounts.
  [MethodImpl(MethodImplOptions.NoInlining)]
  public bool Interact(Humanoid character, bool repeat, bool alternativeMode) {
    if (repeat || !m_character.IsTamed() || character is not Player p) return false;
    // Only the rider is written to the ZDO here; in the game mounting also attaches the player to
    // the saddle and hands them control of the animal.
    var z = m_nview.GetZDO(); z.Set(ZDOVars.s_rider, z.GetLong(ZDOVars.s_rider, 0) == p.GetPlayerID() ? 0L : p.GetPlayerID()); return true;
  }
  public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
  public string GetHoverText() => "[$KEY_Use] Ride";
  public string GetHoverName() => m_character ? m_character.GetHoverName() : "";
}
