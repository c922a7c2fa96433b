/*
 * Runs a player-mannable mounted gun whose use is arbitrated by whoever owns its network object. A
 * player asks to take the gun through the take RPC, and the owner answers with the grant RPC. The
 * manning client then simulates aim, fire, heat and jams locally and sends its state at most every
 * 0.1 s through the state RPC. The owner writes that state into shared ZDO fields. Other clients
 * ease toward the stored yaw and pitch and replay shots from the shared firing flag. Projectiles
 * from every client go through the same Flight instance.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Gunworks;

public class Gun : MonoBehaviour, IDoodadController
{
    public string m_prefab;
    public Transform m_swivel;
    public Transform m_barrel;
    public Transform m_muzzle;
    public Transform m_seat;
    public Transform m_grips;
    public Light m_flash;
    public Light m_glow;
    public ParticleSystem m_steam;
    public AudioSource[] m_voices;
    public AudioSource m_tail;

    private MountedGun m_spec;
    private Guns.Entry m_entry;

    private string m_userKey, m_yawKey, m_pitchKey, m_heatKey, m_heatTimeKey, m_jamKey, m_firingKey;
    private string m_takeRpc, m_grantRpc, m_releaseRpc, m_stateRpc, m_loadShowRpc;

    private ZNetView m_nview;
    private Rigidbody m_body;
    private Feed m_feed;
    private IGunExtra[] m_extras;

    public static Gun Manned { get; private set; }

    private bool m_manned;
    private bool m_trigger;
    private Vector3 m_look;
    private Vector3 m_target;
    private float m_yaw, m_pitch;
    private float m_shotTimer;
    private int m_spent;
    private float m_heat;
    private double m_heatTime;
    private double m_jamUntil;
    private float m_nextSend;
    private bool m_wasFiring;
    private float m_flashOff;
    private int m_voice;
    private float m_burnMessage;
    private float m_loadWait;
    private Hud m_hud;

    private int m_rounds;
    private int m_lastSeen;

    private Flight m_flight;

    public static readonly int Mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
        "piece_nonsolid", "terrain", "character", "character_net", "character_ghost", "hitbox",
        "character_noenv", "vehicle", "tree");

    public MountedGun Spec => m_spec;

    /// <summary>
    /// Disables the component when there is no net view, no ZDO or no registry entry for m_prefab,
    /// so later methods can assume these exist. Every ZDO field and RPC name is the spec's Keys
    /// plus a suffix, so two guns under one net view need different Keys or they would share fields
    /// and RPC handlers.
    /// </summary>
    private void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        m_body = GetComponentInParent<Rigidbody>();
        m_feed = GetComponentInChildren<Feed>(true);
        m_extras = GetComponents<IGunExtra>();

        m_entry = Guns.Find(m_prefab);
        if (m_nview == null || m_nview.GetZDO() == null || m_entry == null)
        {
            enabled = false;
            return;
        }

        m_spec = m_entry.gun;
        string keys = m_spec.Keys;
        m_userKey = keys + "_user";
        m_yawKey = keys + "_yaw";
        m_pitchKey = keys + "_pitch";
        m_heatKey = keys + "_heat";
        m_heatTimeKey = keys + "_heat_time";
        m_jamKey = keys + "_jam";
        m_firingKey = keys + "_firing";
        m_takeRpc = keys + "_take";
        m_grantRpc = keys + "_grant";
        m_releaseRpc = keys + "_release";
        m_stateRpc = keys + "_state";
        m_loadShowRpc = keys + "_load_show";

        m_flight = new Flight(transform, m_spec.Round, m_spec.Fire.Range, m_entry.tracer, m_entry.core);

        m_nview.Register<long>(m_takeRpc, OnTake);
        m_nview.Register<bool>(m_grantRpc, OnGrant);
        m_nview.Register<long>(m_releaseRpc, OnRelease);
        m_nview.Register<ZPackage>(m_stateRpc, OnState);
        m_nview.Register(m_loadShowRpc, OnLoadShow);
    }

    public bool Busy => m_extras.Any(e => e.Busy);
    public string LoadShowRpc => m_loadShowRpc;

    private void OnLoadShow(long sender)
    {
        foreach (IGunExtra extra in m_extras) extra.OnLoadShow();
    }

    public void LoadFrom(Humanoid user) => m_feed?.Load(user, this);

    private void OnDestroy()
    {
        if (m_manned && Player.m_localPlayer != null)
        {
            Player.m_localPlayer.StopDoodadControl();
            Player.m_localPlayer.AttachStop();
        }

        Leave();
    }

    private static double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;

    /// <summary>
    /// Heat stays flat for CoolAfter seconds after the last shot, then falls linearly and never
    /// goes below zero. For example, heat 10, CoolAfter 2, CoolPerSecond 3 and 4 s since give
    /// elapsed 2, so 10 − 6 = 4. Without a heat spec this always returns 0.
    /// </summary>
    private float HeatNow(float heat, double since)
    {
        HeatSpec spec = m_spec.Heat;
        if (spec == null) return 0f;
        float elapsed = (float)(Now - since) - spec.CoolAfter;
        return Mathf.Max(0f, heat - Mathf.Max(0f, elapsed) * spec.CoolPerSecond);
    }

    /// <summary>
    /// The manning client trusts its own unsent values. Everyone else decays the values last stored
    /// in the ZDO.
    /// </summary>
    public float Heat => m_manned ? HeatNow(m_heat, m_heatTime)
        : HeatNow(m_nview.GetZDO().GetFloat(m_heatKey), Seconds(m_heatTimeKey));

    public float JamLeft => (float)((m_manned ? m_jamUntil : Seconds(m_jamKey)) - Now);

    public bool Infinite => m_spec.Fire.InfiniteAmmo();

    /// <summary>
    /// Infinite ammo reports int.MaxValue, so Rounds &gt; 0 checks always pass. While manned, the
    /// local counter is used because the feed only drops once the owner applies sent spending.
    /// </summary>
    public int Rounds => Infinite ? int.MaxValue : (m_manned ? m_rounds : Loaded);

    private int Loaded => m_feed != null ? m_feed.Loaded : 0;

    /// <summary>
    /// Times are stored in the ZDO as whole milliseconds (see OnState), so this converts back to
    /// seconds.
    /// </summary>
    private double Seconds(string key)
    {
        return m_nview.GetZDO().GetLong(key) / 1000.0;
    }

    public long User => m_nview.IsValid() ? m_nview.GetZDO().GetLong(m_userKey) : 0L;

    public void Take(Humanoid character)
    {
        Player player = character as Player;
        if (player == null || !m_nview.IsValid()) return;
        if (m_manned)
        {
            player.StopDoodadControl();
            return;
        }

        // Asking goes through the owner even on the owner's own client, so a single place decides
        // who holds the gun.
        m_nview.InvokeRPC(m_takeRpc, player.GetPlayerID());
    }

    /// <summary>
    /// Only the owner answers. It grants the gun when it is free, when it is already held by the
    /// same player, or when the recorded user can no longer be found as a player. The reply goes
    /// only to the asker.
    /// </summary>
    private void OnTake(long sender, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        long user = User;
        bool granted = user == 0 || user == playerID || Player.GetPlayer(user) == null;
        if (granted) m_nview.GetZDO().Set(m_userKey, playerID);
        m_nview.InvokeRPC(sender, m_grantRpc, granted);
    }

    /// <summary>
    /// Seeds the local simulation from the shared state, so heat, jam and aim continue from where
    /// the last user left them. m_spent starts at zero so no earlier spending is sent twice.
    /// </summary>
    private void OnGrant(long sender, bool granted)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        if (!granted)
        {
            player.Message(MessageHud.MessageType.Center, "$msg_inuse");
            return;
        }

        ZDO zdo = m_nview.GetZDO();
        m_heat = zdo.GetFloat(m_heatKey);
        m_heatTime = Seconds(m_heatTimeKey);
        m_jamUntil = Seconds(m_jamKey);
        m_rounds = Loaded;
        m_lastSeen = m_rounds;
        m_yaw = zdo.GetFloat(m_yawKey);
        m_pitch = zdo.GetFloat(m_pitchKey);
        m_spent = 0;

        m_manned = true;
        Manned = this;
        player.StartDoodadControl(this);
        player.AttachStart(m_seat, gameObject, true, false, false, "crouching",
            new Vector3(0f, 0.1f, -0.3f), null);
        m_hud = Hud.Show(this);
        Guns.Log.LogInfo($"{m_spec.Name} taken, {Rounds} rounds, heat {Heat:0}");
    }

    /// <summary>
    /// Ignores a release from anyone but the recorded user, so a late release cannot free a gun
    /// someone else has taken. Clearing the firing flag stops other clients' Echo.
    /// </summary>
    private void OnRelease(long sender, long playerID)
    {
        if (!m_nview.IsOwner() || User != playerID) return;
        m_nview.GetZDO().Set(m_userKey, 0L);
        m_nview.GetZDO().Set(m_firingKey, false);
    }

    public void OnUseStop(Player player)
    {
        if (!m_manned) return;
        // Forced send with firing false, so the final aim and spending reach the owner at once and
        // echoes stop.
        Send(true, false);
        if (m_nview.IsValid()) m_nview.InvokeRPC(m_releaseRpc, player.GetPlayerID());
        player.AttachStop();
        Leave();
    }

    /// <summary>
    /// Plays the tail sound only when leaving an actual manning session. It is also safe to call
    /// from OnDestroy when the gun was never manned.
    /// </summary>
    private void Leave()
    {
        if (m_manned) m_tail?.Play();
        m_manned = false;
        m_trigger = false;
        if (Manned == this) Manned = null;
        if (m_hud != null)
        {
            Destroy(m_hud.gameObject);
            m_hud = null;
        }
    }

    // The attack input pulls the trigger; the game never starts its own attack while manning.
    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    private static class TriggerFromAttack
    {
        /// <summary>
        /// Acts only for the local player while a Gun is its doodad controller. The HUD fire button
        /// also counts as the trigger. Clearing all four attack flags keeps the character from
        /// swinging a weapon while firing.
        /// </summary>
        private static void Prefix(Player __instance, ref bool attack, ref bool attackHold,
            ref bool secondaryAttack, ref bool secondaryAttackHold)
        {
            if (__instance != Player.m_localPlayer) return;
            if (__instance.GetDoodadController() is not Gun gun) return;
            gun.SetTrigger(attack || attackHold || gun.FireHeld);
            attack = false;
            attackHold = false;
            secondaryAttack = false;
            secondaryAttackHold = false;
        }
    }

    /// <summary>
    /// Only the look direction is kept. Movement, run and block input are ignored while manning.
    /// </summary>
    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
    {
        m_look = lookDir;
    }

    public Component GetControlledComponent() => m_barrel;
    public Vector3 GetPosition() => m_grips.position;
    public bool IsValid() => this != null && m_nview != null && m_nview.IsValid();

    public void SetTrigger(bool down) => m_trigger = down;

    private void Update()
    {
        if (!m_nview.IsValid()) return;

        if (m_manned)
        {
            // Detects reloads while manned. If m_lastSeen is 5 and the feed now holds 12, m_rounds
            // grows by 7. Drops in Loaded are not subtracted, because those are this client's own
            // shots already taken from m_rounds.
            int now = Loaded;
            if (now > m_lastSeen) m_rounds += now - m_lastSeen;
            m_lastSeen = now;

            Aim();
            Fire(Time.deltaTime);
            Send(false, m_wasFiring);
        }
        else
        {
            ZDO zdo = m_nview.GetZDO();
            // Remote views turn at twice the traverse speed so they catch up with the 0.1 s
            // updates.
            float step = m_spec.Traverse.Speed * 2f * Time.deltaTime;
            m_yaw = Mathf.MoveTowardsAngle(m_yaw, zdo.GetFloat(m_yawKey), step);
            m_pitch = Mathf.MoveTowardsAngle(m_pitch, zdo.GetFloat(m_pitchKey), step);
            Echo(zdo.GetBool(m_firingKey), Time.deltaTime);
        }

        m_flight.Fly(Time.deltaTime);

        // The manning client counts its local rounds, because the feed may still be empty before
        // sent spending or a reload shows up.
        bool ready = Loaded > 0 || (m_manned && m_rounds > 0);
        foreach (IGunExtra extra in m_extras) extra.Tick(ready);

        if (m_swivel != null) m_swivel.localRotation = Quaternion.Euler(0f, m_yaw, 0f);
        m_barrel.localRotation = Quaternion.Euler(-m_pitch, m_yaw, 0f);
        ShowHeat(Heat);
    }

    /// <summary>
    /// Casts from the camera and takes the nearest hit that is not part of the gun or the local
    /// player. With no hit it uses the point at full range. Without a camera it projects from the
    /// muzzle along the look direction.
    /// </summary>
    private Vector3 Target()
    {
        float range = m_spec.Fire.Range;
        Transform camera = GameCamera.instance != null ? GameCamera.instance.transform : null;
        if (camera == null)
            return m_muzzle.position + (m_look == Vector3.zero ? m_muzzle.forward : m_look.normalized) * range;

        Player self = Player.m_localPlayer;
        foreach (RaycastHit hit in Physics.RaycastAll(camera.position, camera.forward, range, Mask)
                     .OrderBy(h => h.distance))
        {
            if (hit.collider.transform.IsChildOf(transform)) continue;
            if (self != null && hit.collider.transform.IsChildOf(self.transform)) continue;
            return hit.point;
        }
        return camera.position + camera.forward * range;
    }

    private void Aim()
    {
        m_target = Target();
        Vector3 want = GameCamera.instance != null ? GameCamera.instance.transform.forward : m_look;
        if (want == Vector3.zero) return;

        TraverseSpec traverse = m_spec.Traverse;
        // Yaw and pitch are taken in the gun's own frame, so traverse limits follow the mount as
        // it moves. A Side of 180 or more means free rotation.
        Vector3 local = transform.InverseTransformDirection(want.normalized);
        float yaw = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
        if (traverse.Side < 180f) yaw = Mathf.Clamp(yaw, -traverse.Side, traverse.Side);
        float pitch = Mathf.Clamp(Mathf.Asin(Mathf.Clamp(local.y, -1f, 1f)) * Mathf.Rad2Deg,
            -traverse.Down, traverse.Up);

        // The result is wrapped to −180..180 so the stored yaw stays bounded during free rotation.
        m_yaw = Mathf.Repeat(Mathf.MoveTowardsAngle(m_yaw, yaw, traverse.Speed * Time.deltaTime) + 180f, 360f) - 180f;
        m_pitch = Mathf.MoveTowards(m_pitch, pitch, traverse.Speed * Time.deltaTime);
    }

    /// <summary>
    /// For example, 600 rounds per minute gives one shot every 0.1 s.
    /// </summary>
    private float Interval => 60f / m_spec.Fire.RoundsPerMinute();

    private void Fire(float dt)
    {
        bool jammed = JamLeft > 0f;
        bool busy = Busy;
        bool firing = m_trigger && Rounds > 0 && !jammed && !busy;

        Player player = Player.m_localPlayer;
        // When the trigger is held on an empty gun, the feed's empty hint is shown at most once
        // every 2 s.
        if (m_trigger && !jammed && !busy && Rounds == 0 && player != null
            && Time.time > m_loadWait && m_spec.Feed != null)
        {
            m_loadWait = Time.time + 2f;
            player.Message(MessageHud.MessageType.Center, m_spec.Feed.EmptyHint);
        }
        if (!firing)
        {
            m_shotTimer = 0f;
            if (m_wasFiring)
            {
                m_tail?.Play();
                m_wasFiring = false;
            }
            return;
        }
        // Starting the timer at a full interval makes the first shot leave on the first frame the
        // trigger is down.
        if (!m_wasFiring)
        {
            m_wasFiring = true;
            m_shotTimer = Interval;
        }

        m_shotTimer += dt;
        // Low frame rates or high fire rates can give several shots per frame. The loop stops as
        // soon as rounds run out or a shot causes a jam.
        while (m_shotTimer >= Interval && Rounds > 0 && JamLeft <= 0f)
        {
            m_shotTimer -= Interval;
            Shot(player);
        }
    }

    private void Shot(Player player)
    {
        if (!Infinite)
        {
            m_rounds--;
            m_spent++;
        }

        // Each shot adds exactly one unit to the decayed heat and restarts the cooling clock.
        float heat = HeatNow(m_heat, m_heatTime) + 1f;
        m_heat = heat;
        m_heatTime = Now;

        FireSpec fire = m_spec.Fire;
        // Spread switches to the moving value once the carrying body goes faster than 0.3.
        float sway = m_body != null && m_body.linearVelocity.magnitude > 0.3f
            ? fire.MovingSpread : fire.Spread;
        Vector3 want = (m_target - m_muzzle.position).normalized;
        // Aim at the target only when it lies within a few degrees of the barrel.
        Vector3 aim = Vector3.Angle(want, m_muzzle.forward) < 3f ? want : m_muzzle.forward;
        Vector3 dir = Quaternion.Euler(UnityEngine.Random.Range(-sway, sway),
            UnityEngine.Random.Range(-sway, sway), 0f) * aim;

        m_flight.Launch(m_muzzle.position, dir, player);
        Flash();

        HeatSpec spec = m_spec.Heat;
        if (spec == null) return;
        if (heat >= spec.BurnFrom) Burn(player, heat, spec);
        // A shot that reaches JamAt still fires, then the jam blocks the rest of this frame's loop
        // and later frames.
        if (heat >= spec.JamAt)
        {
            m_jamUntil = Now + spec.JamSeconds;
            if (player != null)
                player.Message(MessageHud.MessageType.Center,
                    $"The gun jammed from the heat, {spec.JamSeconds:0} s");
            Guns.Log.LogInfo($"{m_spec.Name} jammed at heat {heat:0}");
        }
    }

    private void Burn(Player player, float heat, HeatSpec spec)
    {
        if (player == null) return;
        float span = spec.JamAt - spec.BurnFrom;
        // Chance rises from 2% at BurnFrom to 15% at JamAt. For example, with BurnFrom 20, JamAt
        // 30 and heat 25, the chance is 0.02 + 0.13 × 0.5 = 0.085.
        float chance = 0.02f + 0.13f * Mathf.Clamp01((heat - spec.BurnFrom) / span);
        if (UnityEngine.Random.value > chance) return;

        SEMan se = player.GetSEMan();
        SE_Burning burning = se.GetStatusEffect(SEMan.s_statusEffectBurning) as SE_Burning
            ?? se.AddStatusEffect(SEMan.s_statusEffectBurning) as SE_Burning;
        // If the burning effect refuses the extra fire damage, it is removed.
        if (burning != null && !burning.AddFireDamage(4f)) se.RemoveStatusEffect(burning);

        if (Time.time > m_burnMessage)
        {
            m_burnMessage = Time.time + 3f;
            player.Message(MessageHud.MessageType.Center, "The gun is too hot, it burns your hands");
        }
    }

    /// <summary>
    /// Sends at most every 0.1 s unless forced. The write order must match the read order in
    /// OnState. m_spent is cleared after sending, so the owner takes each round from the feed once.
    /// </summary>
    private void Send(bool force, bool firing)
    {
        if (!force && Time.time < m_nextSend) return;
        m_nextSend = Time.time + 0.1f;

        ZPackage pkg = new ZPackage();
        pkg.Write(m_yaw);
        pkg.Write(m_pitch);
        pkg.Write(m_spent);
        pkg.Write(m_heat);
        pkg.Write(m_heatTime);
        pkg.Write(m_jamUntil);
        pkg.Write(firing);
        m_nview.InvokeRPC(m_stateRpc, pkg);
        m_spent = 0;
    }

    /// <summary>
    /// Only the owner applies state. It spends the reported rounds from the feed and stores times
    /// as milliseconds, matching Seconds.
    /// </summary>
    private void OnState(long sender, ZPackage pkg)
    {
        if (!m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(m_yawKey, pkg.ReadSingle());
        zdo.Set(m_pitchKey, pkg.ReadSingle());
        int spent = pkg.ReadInt();
        m_feed?.Spend(spent);
        zdo.Set(m_heatKey, pkg.ReadSingle());
        zdo.Set(m_heatTimeKey, (long)(pkg.ReadDouble() * 1000.0));
        zdo.Set(m_jamKey, (long)(pkg.ReadDouble() * 1000.0));
        zdo.Set(m_firingKey, pkg.ReadBool());
    }

    // Clients not manning the gun replay its fire from the shared firing state.
    private void Echo(bool firing, float dt)
    {
        if (!firing)
        {
            if (m_wasFiring)
            {
                m_tail?.Play();
                m_wasFiring = false;
            }
            return;
        }
        if (!m_wasFiring)
        {
            m_wasFiring = true;
            m_shotTimer = Interval;
        }

        m_shotTimer += dt;
        float sway = m_spec.Fire.Spread;
        while (m_shotTimer >= Interval)
        {
            m_shotTimer -= Interval;
            Vector3 dir = Quaternion.Euler(UnityEngine.Random.Range(-sway, sway),
                UnityEngine.Random.Range(-sway, sway), 0f) * m_muzzle.forward;
            m_flight.Launch(m_muzzle.position, dir, null);
            Flash();
        }
    }

    /// <summary>
    /// The light stays on for 0.035 s and is switched off by ShowHeat on a later frame. Sounds
    /// rotate through the voice sources so rapid shots can overlap.
    /// </summary>
    private void Flash()
    {
        if (m_flash != null)
        {
            m_flash.enabled = true;
            m_flashOff = Time.time + 0.035f;
        }
        if (m_voices != null && m_voices.Length > 0)
        {
            AudioSource voice = m_voices[m_voice++ % m_voices.Length];
            voice.pitch = UnityEngine.Random.Range(0.93f, 1.04f) * m_spec.Sounds.Pitch;
            voice.Play();
        }
        if (m_spec.Round.MuzzleBlast) Guns.BlastEffects?.Create(m_muzzle.position, m_muzzle.rotation, null, 1f, -1, default(ZDOID));
    }

    /// <summary>
    /// Steam is off below SteamFrom, rises from 1 to 6 per second up to BurnFrom, then from 15 to
    /// 40 up to JamAt. For example, with BurnFrom 20, JamAt 30 and heat 25, the rate is 27.5. The
    /// glow scales from GlowFrom to full intensity 2.5 at JamAt.
    /// </summary>
    private void ShowHeat(float heat)
    {
        if (m_flash != null && m_flash.enabled && Time.time > m_flashOff) m_flash.enabled = false;

        HeatSpec spec = m_spec.Heat;
        if (spec == null) return;

        if (m_steam != null)
        {
            ParticleSystem.EmissionModule steam = m_steam.emission;
            steam.rateOverTime = heat < spec.SteamFrom ? 0f
                : heat < spec.BurnFrom ? Mathf.Lerp(1f, 6f, (heat - spec.SteamFrom) / (spec.BurnFrom - spec.SteamFrom))
                : Mathf.Lerp(15f, 40f, (heat - spec.BurnFrom) / (spec.JamAt - spec.BurnFrom));
        }
        if (m_glow != null)
        {
            float amount = Mathf.Clamp01((heat - spec.GlowFrom) / (spec.JamAt - spec.GlowFrom));
            m_glow.enabled = amount > 0f;
            m_glow.intensity = amount * 2.5f;
        }
    }

    /// <summary>
    /// True only while a HUD exists, which is only during a manning session.
    /// </summary>
    internal bool FireHeld => m_hud != null && m_hud.FireHeld;
}
