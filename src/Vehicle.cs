/*
 * Turns a physics body into a driveable, networked vehicle. A player asks for the driver's seat by
 * RPC. The object's owner records the driver's id in the ZDO and replies, and the new driver then
 * claims ownership. Input arrives through ApplyControlls into m_move, and FixedUpdate, which runs
 * only on the owner, turns it into speed and yaw. The seat key cycles the local player through the
 * driver's seat and each Gun child. Collisions break trees and destructibles, or hit rocks on a
 * cooldown, and Sound sets engine and track audio every frame from measured movement.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Gunworks
{
  // A driveable vehicle with a seat of its own and one for every gun it
  // carries. The driver steers it and it crushes what it runs into.
  public class Vehicle : MonoBehaviour, IDoodadController, Hoverable, Interactable
  {
    // The key that moves you on to the next seat.
    public static readonly KeyCode SeatKey = KeyCode.Z;
    /// <summary>
    /// Found by name through reflection; when it is null, Ruts never lays ruts.
    /// </summary>
    private static readonly MethodInfo BaseHeight = AccessTools.Method(typeof(Heightmap), "GetWorldBaseHeight");
    /// <summary>
    /// Converts yaw rate into a track surface speed for Sound: turning 90°/s is 1.571 rad/s, times
    /// 1.2, so about 1.88 m/s of motion.
    /// </summary>
    private const float TrackRadius = 1.2f;

    public string m_prefab;
    public Transform m_seat;
    public AudioSource m_engine;
    public ZSFX m_trackSound;
    private ZNetView m_nview;
    private Rigidbody m_body;
    private VehicleSpec m_spec;
    /// <summary>
    /// Built from m_prefab in Awake, so every vehicle prefab gets its own ZDO key and RPC names.
    /// </summary>
    private string m_driverKey;
    private string m_takeRpc;
    private string m_grantRpc;
    private bool m_driving;
    private Vector3 m_move;      // forward and turn, -1 to 1, axes of the input.
    /// <summary>
    /// Eased toward the target speed in FixedUpdate rather than set directly.
    /// </summary>
    private float m_speed;       // forward speed the drive sets
    private float m_turn;        // radians a second

    // The guns it carries, one seat apiece.
    private Gun[] m_guns;

    // The track colliders.
    private Collider[] m_tracks;

    // Ice for the tracks while it is driven, grip while it stands.
    private PhysicsMaterial m_slide;
    private PhysicsMaterial m_grip;
    /// <summary>
    /// m_set makes the first Grip call apply a material even though m_sliding starts false.
    /// </summary>
    private bool m_sliding;
    private bool m_set;

    /// <summary>
    /// Time.time before which no rock is hit again.
    /// </summary>
    private float m_nextRock;
    private float m_rutTravel;

    /// <summary>
    /// Last position and yaw, so Sound can measure movement per frame.
    /// </summary>
    private Vector3 m_lastPlace;
    private float m_lastYaw;
    private float m_motion;  // 0 at a standstill, 1 at full speed

    // Whether anyone is driving, and the vehicle being driven.
    public bool IsDriving => m_driving;
    /// <summary>
    /// Set in OnGrant; Leave clears it only while it still points at this vehicle.
    /// </summary>
    public static Vehicle Driven { get; private set; }
    public bool StopsRounds => m_spec != null && m_spec.StopsRounds;
    public string Name { get; private set; }

    private void Update()
    {
      // Runs every frame on every client, before the seat key check.
      Sound(Time.deltaTime);
      Player player = Player.m_localPlayer;
      if (player == null || !ZInput.GetKeyDown(SeatKey, true)
          || (Chat.instance != null && Chat.instance.HasFocus()))
        return;
      IDoodadController controller = player.GetDoodadController();
      // Slot 0 is the driver's seat and slot k is gun k-1. If the player controls something else,
      // IndexOf gives -1, so the slot becomes 0 and the next check returns. With two guns, seats
      // is 3: from gun 1 (slot 2) the next slot is (2+1)%3 = 0, which is the driver's seat.
      int slot = controller != this ? Array.IndexOf(m_guns, controller as Gun) + 1 : 0;
      if (slot == 0 && controller != this)
        return;
      int seats = m_guns.Length + 1;
      int next = (slot + 1) % seats;
      // Control is released before the next seat is taken. Take returns early while m_driving is
      // true, so returning to the driver's seat works only once driving has ended.
      player.StopDoodadControl();

      if (next == 0)
        Take(player);
      else m_guns[next - 1].Take(player);
    }

    /// <summary>
    /// Only the move vector is kept; look, run, autoRun and block are ignored.
    /// </summary>
    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block) =>
      m_move = moveDir;
    public Component GetControlledComponent() => this;
    public Vector3 GetPosition() => m_seat.position;

    public string GetHoverName() => Name ?? "";
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public float GetHoverOffset() => 0f;
    public bool IsValid() => this != null && m_nview != null && m_nview.IsValid();
    // Who drives it, none while nobody does.
    public long Driver
    {
      // 0 when the view is invalid or the key was never set; otherwise the player id stored by
      // OnTake.
      get {

            if (m_nview == null || !m_nview.IsValid())
              return 0;
            return m_nview.GetZDO().GetLong(m_driverKey, 0L);
          }
    }
    public string GetHoverText() {
      WearNTear wear = GetComponent<WearNTear>();
      // WearNTear gives a fraction, so 0.734 shows as "73%". The part is left out when there is no
      // WearNTear.
      string health = wear != null ? $", health {wear.GetHealthPercentage() * 100f:0}%" : "";
      return Localization.instance.Localize(
        $"{Name}{health}\n[<color=yellow><b>$KEY_Use</b></color>] Get in, then {SeatKey} for the next seat");
    }

    /// <summary>
    /// Acts only on a press, never on a hold.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt) { if (!hold) { Take(user); return true; } return false; }

    private void Awake()
    {
      m_nview = GetComponent<ZNetView>();
      m_body = GetComponent<Rigidbody>();
      m_guns = GetComponentsInChildren<Gun>(true);

      (VehicleSpec spec, string name) = Models.FindVehicle(m_prefab);

      // Without a ZNetView, a ZDO or a spec, the component disables itself, so Update and
      // FixedUpdate do not run.
      if (m_nview == null || m_nview.GetZDO() == null || spec == null) { enabled = false; return; }
      m_spec = spec; Name = name;
      m_tracks = GetComponentsInChildren<CapsuleCollider>(true);

      // Minimum combine with zero friction makes the tracks frictionless whatever they touch. The
      // grip material's Maximum combine with 1 gives at least full friction.
      m_slide = new PhysicsMaterial("gunworks tracks slide") { dynamicFriction = 0, staticFriction = 0, frictionCombine = PhysicsMaterialCombine.Minimum };
      m_grip = new PhysicsMaterial("gunworks tracks grip") { dynamicFriction = 1, staticFriction = 1, frictionCombine = PhysicsMaterialCombine.Maximum };
      // Starts on grip, so a freshly placed vehicle holds still.
      Grip(false);
      m_body.centerOfMass = m_spec.CenterOfMass;

      m_driverKey = $"{m_prefab}_driver";
      m_takeRpc = $"{m_prefab}_drive";
      m_grantRpc = $"{m_prefab}_drive_grant";
      // Each handler must be registered before any matching RPC can reach it.
      m_nview.Register<long>(m_takeRpc, OnTake);
      m_nview.Register<bool>(m_grantRpc, OnGrant);
    }

    private void OnDestroy()
    {
      // Both materials are created in Awake and belong to this component alone.
      Destroy(m_slide);
      Destroy(m_grip);
      if (m_driving && Player.m_localPlayer != null)
      {
        Player.m_localPlayer.StopDoodadControl();
        Player.m_localPlayer.AttachStop();
      }
      Leave();
    }

    // Asks the owner for the driver's seat, or gets out if already driving.
    public void Take(Humanoid character)
    {
      // Only players can drive; other humanoids are ignored.
      if (!(character is Player player) || !m_nview.IsValid()) return;
      if (m_driving) { player.StopDoodadControl(); return; }
      m_nview.InvokeRPC(m_takeRpc, player.GetPlayerID());
    }

    // The owner hands out the seat when it is free or its driver is gone.
    private void OnTake(long sender, long playerID)
    {
      if (!m_nview.IsOwner()) return;
      long driver = Driver;
      // The seat is granted when it is empty, when the same player asks again, or when
      // Player.GetPlayer finds no one with the stored id.
      bool granted = driver == 0L || driver == playerID || Player.GetPlayer(driver) == null;
      if (granted) m_nview.GetZDO().Set(m_driverKey, playerID);
      // The answer goes back only to the sender, whether it is granted or refused.
      m_nview.InvokeRPC(sender, m_grantRpc, granted);
    }

    private void OnGrant(long sender, bool granted)
    {
      Player player = Player.m_localPlayer;
      if (player == null) return;
      if (!granted) { player.Message(MessageHud.MessageType.Center, "$msg_inuse", 0, null, false); return; }
      // The driver takes ownership, because only the owner runs the physics in FixedUpdate.
      m_nview.ClaimOwnership();
      m_driving = true;
      Driven = this;
      m_move = Vector3.zero;
      player.StartDoodadControl(this);
      player.AttachStart(m_seat, gameObject, true, false, false, "attach_chair", new Vector3(0f, 0.5f, 0f), null);
      player.Message(MessageHud.MessageType.Center, $"W and S drive, A and D steer, {SeatKey} next seat, $KEY_Use leaves", 0, null, false);
      Guns.Log.LogInfo(Name + " driven by " + player.GetPlayerName());
    }

    public void OnUseStop(Player player)
    {
      if (!m_driving) return;
      // Only the owner clears the stored driver; on other clients the key stays as it is.
      if (m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(m_driverKey, 0L);
      player.AttachStop();
      Leave();
    }

    private void Leave()
    {
      m_driving = false;
      m_move = Vector3.zero;
      if (Driven == this) Driven = null;
    }

    // Drives the body: speed along its heading, sideways slip damped, and
    // the yaw set by the steering.
    private void FixedUpdate()
    {
      // Physics is driven only on the owner.
      if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
      float dt = Time.fixedDeltaTime;
      Ruts(dt);
      if (m_body.isKinematic) m_body.isKinematic = false;
      Vector3 forward = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
      Vector3 velocity = m_body.linearVelocity;
      // The horizontal part of the velocity that is not along the heading.
      Vector3 sideways = Vector3.ProjectOnPlane(velocity - forward * Vector3.Dot(velocity, forward), Vector3.up);
      float target = m_driving ? Mathf.Clamp(m_move.z, -1f, 1f) * m_spec.Speed() : 0f;
      // Slowing down is three times faster than speeding up. With Acceleration 2, a vehicle at 5
      // m/s and target 0 loses 6 × 0.02 = 0.12 m/s per 0.02 s step.
      float rate = m_speed * target >= 0f && Mathf.Abs(target) > Mathf.Abs(m_speed) ? m_spec.Acceleration : m_spec.Acceleration * 3f;
      m_speed = Mathf.MoveTowards(m_speed, target, rate * dt);
      bool steering = m_driving && Mathf.Abs(m_move.x) > 0.1f;
      // The tracks slide while there is a target, leftover speed or steering. Otherwise they grip,
      // so a parked vehicle holds on slopes.
      Grip(target != 0f || Mathf.Abs(m_speed) > 0.05f || steering);
      // While gripping, the body is left to the physics engine and the turn rate resets.
      if (!m_sliding) { m_turn = 0f; return; }
      sideways = Vector3.MoveTowards(sideways, Vector3.zero, 6f * dt);
      // The vertical velocity is kept so gravity and bumps still act.
      m_body.linearVelocity = forward * m_speed + sideways + Vector3.up * velocity.y;
      Vector3 spin = m_body.angularVelocity;
      float yaw = m_driving ? Mathf.Clamp(m_move.x, -1f, 1f) * m_spec.TurnRate() * Mathf.Deg2Rad : 0f;
      // Steering flips while reversing, so A and D keep their sense when backing up.
      if (m_move.z < -0.1f) yaw = -yaw;
      m_turn = Mathf.MoveTowards(m_turn, yaw, 2f * dt);
      // Only yaw is replaced; pitch and roll spin stay with the physics.
      m_body.angularVelocity = new Vector3(spin.x, m_turn, spin.z);
    }

    // Lays ruts under the tracks every so far, where the ground is not dug
    // too deep already and the ward allows it.
    private void Ruts(float dt)
    {
      Player player = Player.m_localPlayer;
      // Travel resets whenever no local driver is aboard, so the count starts fresh on the next
      // drive.
      if (!m_driving || player == null || BaseHeight == null) { m_rutTravel = 0f; return; }
      m_rutTravel += Vector3.ProjectOnPlane(m_body.linearVelocity, Vector3.up).magnitude * dt;
      if (m_rutTravel < m_spec.RutEvery) return;
      m_rutTravel = 0f;
      foreach (Collider track in m_tracks)
      {
        Vector3 centre = track.bounds.center;
        Heightmap heightmap = Heightmap.FindHeightmap(centre);
        if (heightmap == null || !heightmap.GetWorldHeight(centre, out float height)) continue;
        object[] args = { centre, 0f };
        // args[1] receives the out base height. The rut is skipped when that call fails or the
        // ground is already deep enough: with base 10 and ground 9.8, 0.2 + 0.03 = 0.23, which
        // exceeds a RutDepth of 0.2.
        if (!(bool)BaseHeight.Invoke(heightmap, args) || (float)args[1] - height + Guns.RutStep > m_spec.RutDepth) continue;
        Vector3 point = new Vector3(centre.x, height, centre.z);
        if (PrivateArea.CheckAccess(point, 0f, false, false)) Guns.Rut(point, player);
      }
    }

    private void Grip(bool slide)
    {
      // The materials are written only when the state changes.
      if (m_set && slide == m_sliding) return;
      m_set = true; m_sliding = slide;
      foreach (Collider c in m_tracks) c.sharedMaterial = slide ? m_slide : m_grip;
    }

    // The engine runs while anyone drives, its pitch and volume and the
    // track sound rising with the motion.
    private void Sound(float dt)
    {
      if (dt <= 0 || m_engine == null) return;
      Vector3 place = transform.position; float yaw = transform.eulerAngles.y;
      // Linear speed plus turning expressed as a track surface speed, both per second.
      float measured = (place - m_lastPlace).magnitude / dt + Mathf.Abs(Mathf.DeltaAngle(m_lastYaw, yaw)) * Mathf.Deg2Rad * TrackRadius / dt;
      m_lastPlace = place; m_lastYaw = yaw;
      // Normalised to top speed and eased at 2 per second. At Speed 10, a measured 5 m/s aims
      // m_motion at 0.5.
      m_motion = Mathf.MoveTowards(m_motion, Mathf.Clamp01(measured / Mathf.Max(0.1f, m_spec.Speed())), 2 * dt);

      // Based on the shared driver id, so every client hears the engine, not only the driver.
      bool aboard = Driver != 0;
      if (aboard && !m_engine.isPlaying) m_engine.Play();
      else if (!aboard && m_engine.isPlaying) m_engine.Stop();
      // Pitch runs from 0.8 to 1.35 and volume from 0.55 to 0.9 as motion goes from 0 to 1.
      m_engine.pitch = 0.8f + 0.55f * m_motion;
      m_engine.volume = 0.55f + 0.35f * m_motion;
      if (m_trackSound != null) { m_trackSound.SetVolumeModifier(m_motion); m_trackSound.SetPitchModifier(0.7f + 0.5f * m_motion); }
    }

    private void OnCollisionEnter(Collision collision) => Crush(collision);
    /// <summary>
    /// Crush runs on every physics step of contact, not only the first.
    /// </summary>
    private void OnCollisionStay(Collision collision) => Crush(collision);

    // Breaks trees, logs and destructibles it drives into, and rocks through
    // HitRock.
    private void Crush(Collision collision)
    {
      bool driving = m_driving
        && (Mathf.Abs(m_move.x) > 0.1f || Mathf.Abs(m_move.z) > 0.1f);
      if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
      // An undriven vehicle still crushes once it moves at BreakFrom or faster.
      if (!driving && m_body.linearVelocity.magnitude < m_spec.BreakFrom) return;
      // Rocks never reach the generic crush below.
      if (HitRock(collision)) return;

      // TreeBase is tried first, then TreeLog, then Destructible, each searched up the parent
      // chain.
      Component found = collision.collider.GetComponentInParent<TreeBase>() ?? (Component)collision.collider.GetComponentInParent<TreeLog>() ?? collision.collider.GetComponentInParent<Destructible>();
          if (!(found is IDestructible destructible)) return;

          HitData hit = new HitData();
          // Large chop and blunt damage with tool tier 100, sent with no attacker.
          hit.m_damage.m_chop = 1000; 
          hit.m_damage.m_blunt = 1000; 
          hit.m_toolTier = Damage.AnyTier; 
          hit.m_point = collision.GetContact(0).point;
          hit.m_dir = transform.forward;
          hit.m_hitCollider = collision.collider;
          destructible.Damage(hit);
    }


    // The destructible if only a pickaxe works on it, else null.
    private static Destructible PickaxeOnly(Destructible thing)
    {
      if (thing == null) return null;
      HitData.DamageModifiers modifiers = thing.m_damages;
      return modifiers.m_chop == HitData.DamageModifier.Immune && modifiers.m_blunt == HitData.DamageModifier.Immune
        && modifiers.m_pickaxe != HitData.DamageModifier.Immune
        ? thing : null;
    }

    // Rocks are hit once in a while, as hard as the speed allows, and only
    // while driven. Returns whether the collider was a rock at all.
    private bool HitRock(Collision collision)
    {
      // The search tries MineRock5, then MineRock, then a Destructible that only a pickaxe can
      // damage.
      IDestructible rock = collision.collider.GetComponentInParent<MineRock5>() ?? collision.collider.GetComponentInParent<MineRock>() as IDestructible
        ?? PickaxeOnly(collision.collider.GetComponentInParent<Destructible>());
      if (rock == null) return false;
      Player player = Player.m_localPlayer;
      float pace = Mathf.Abs(m_speed) / Mathf.Max(0.1f, m_spec.Speed());
      // Returns true even without a hit, so a rock is never treated as a tree.
      if (!m_driving || player == null || pace < 0.1f || Time.time < m_nextRock) return true;
      m_nextRock = Time.time + m_spec.RockEvery;
      HitData hit = new HitData();
      // Damage scales with pace: RockDamage 200 at half speed gives 100.
      hit.m_damage.m_damage = m_spec.RockDamage * Mathf.Min(1f, pace);
      hit.m_toolTier = Damage.AnyTier;
      hit.m_itemWorldLevel = (byte)Game.m_worldLevel;
      hit.m_point = collision.GetContact(0).point;
      hit.m_dir = transform.forward;
      hit.m_hitCollider = collision.collider;
      hit.SetAttacker(player);
      rock.Damage(hit);
      return true;
    }
  }
}
