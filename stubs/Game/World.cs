/*
 * Stand-in for the game's world: the ground and its digs, wards, the things that break (building
 * pieces, trees, logs, rocks), effects and projectiles, the cart, sound effects, and the game's
 * singletons (the game, its camera, the message display, the localisation, the chat, the menu).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>The ground: a base height with the digs made into it, in cells of one metre.</summary>
public class Heightmap : MonoBehaviour
{
    static readonly List<Heightmap> all = new();
    public float m_baseHeight;
    [NonSerialized] public readonly Dictionary<(int, int), float> m_digs = new();

    void Awake()
    {
        all.Add(this);
        (GetComponent<TerrainCollider>() ?? gameObject.AddComponent<TerrainCollider>()).height = (x, z) => Height(x, z);
    }

    void OnDestroy() => all.Remove(this);

    float Height(float x, float z) => m_baseHeight + (m_digs.TryGetValue((Mathf.FloorToInt(x), Mathf.FloorToInt(z)), out float d) ? d : 0f);

    /// <summary>
    /// The point is ignored and the first live ground is returned, while the game's Heightmap picks
    /// the one that contains the point and its GetWorldHeight gives false outside it, where this
    /// one always gives true.
    /// </summary>
    public static Heightmap FindHeightmap(Vector3 point) => all.FirstOrDefault(h => h != null);

    public bool GetWorldHeight(Vector3 worldPos, out float height)
    {
        height = Height(worldPos.x, worldPos.z);
        return true;
    }

    /// <summary>The height before any dig.</summary>
    public bool GetWorldBaseHeight(Vector3 worldPos, out float height)
    {
        height = m_baseHeight;
        return true;
    }

    /// <summary>Raises (or, negative, lowers) every cell within the radius.</summary>
    public void Raise(Vector3 at, float radius, float delta)
    {
        for (int x = Mathf.FloorToInt(at.x - radius); x <= Mathf.FloorToInt(at.x + radius); x++)
            for (int z = Mathf.FloorToInt(at.z - radius); z <= Mathf.FloorToInt(at.z + radius); z++)
                if (new Vector3(x + 0.5f - at.x, 0f, z + 0.5f - at.z).magnitude <= radius)
                    m_digs[(x, z)] = (m_digs.TryGetValue((x, z), out float d) ? d : 0f) + delta;
    }
}

/// <summary>A change of the ground where it is spawned, made once, then gone.</summary>
public class TerrainOp : MonoBehaviour
{
    public Settings m_settings = new();

    [Serializable]
    public class Settings
    {
        public bool m_raise = true;
        public float m_raiseDelta, m_raisePower, m_raiseRadius, m_smoothRadius, m_levelRadius, m_paintRadius;
    }

    /// <summary>
    /// Only the raise is applied, with m_raiseRadius and m_raiseDelta; m_raisePower and the smooth,
    /// level and paint settings are kept but read by nothing here, while the game's TerrainOp
    /// applies them.
    /// </summary>
    void Awake()
    {
        Heightmap ground = Heightmap.FindHeightmap(transform.position);
        if (ground != null && m_settings.m_raise) ground.Raise(transform.position, m_settings.m_raiseRadius, m_settings.m_raiseDelta);
        Destroy(gameObject);
    }
}

public class Attack
{
    /// <summary>
    /// Only the point and prefab are used: the copy is never rotated, even with randomRotation set,
    /// and nothing from the character, weapon or ammo is passed on.
    /// </summary>
    public static void SpawnOnHitTerrain(Vector3 hitPoint, GameObject prefab, Character character, float attackDrawPercentage,
        ItemDrop.ItemData weapon, ItemDrop.ItemData ammo, bool randomRotation)
    {
        Object.Instantiate(prefab, hitPoint, Quaternion.identity);
    }
}

/// <summary>A ward: nobody else may change what lies within its radius.</summary>
public class PrivateArea : MonoBehaviour
{
    public float m_radius = 32f;

    /// <summary>
    /// Any active ward denies everyone, with no permitted players and no switched-off state as in
    /// the game, and flash and wardCheck do nothing; for example, a ward of radius 32 with radius 2
    /// denies a point 33 metres away.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) =>
        !Frames.Live.Where(go => go.activeInHierarchy).Select(go => go.GetComponent<PrivateArea>())
            .Any(w => w != null && Vector3.Distance(w.transform.position, point) <= w.m_radius + radius);
}

[Serializable]
public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    /// <summary>
    /// baseParent, scale and variant are ignored, so each enabled prefab is placed once, unparented
    /// and at full size.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID spawner = default) =>
        m_effectPrefabs.Where(e => e.m_enabled && e.m_prefab != null)
            .Select(e => Object.Instantiate(e.m_prefab, basePos, baseRot)).ToArray();
}

public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    [NonSerialized] float m_age;

    void Update()
    {
        if ((m_age += Time.deltaTime) >= m_timeout) Destroy(gameObject);
    }
}

public class Projectile : MonoBehaviour
{
    public EffectList m_hitEffects = new();
}

/// <summary>A building piece: it wears down by the damage it takes and breaks at zero.</summary>
public class WearNTear : MonoBehaviour, IDestructible
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble, Ashstone, Ancient }

    public MaterialType m_materialType;
    public bool m_supports = true, m_noRoofWear, m_noSupportWear, m_staticPosition = true;
    public float m_health = 100f;
    public HitData.DamageModifiers m_damages;
    public EffectList m_destroyedEffect = new(), m_hitEffect = new();
    [NonSerialized] public float m_healthNow = -1f;

    void Awake() => m_healthNow = m_health;

    public float GetHealthPercentage() => m_health > 0f ? Mathf.Clamp01(m_healthNow / m_health) : 0f;

    /// <summary>
    /// The damage is taken at once on this object, with no RPC to the owner as the game's WearNTear
    /// sends.
    /// </summary>
    public void Damage(HitData hit)
    {
        m_healthNow -= hit.Taken(m_damages, 0);
        m_hitEffect.Create(hit.m_point, Quaternion.identity);
        if (m_healthNow > 0f) return;
        m_destroyedEffect.Create(transform.position, transform.rotation);
        Destroy(gameObject);
    }
}

/// <summary>The health of a thing of the wild, hurt only by what its modifiers and tool tier let through.</summary>
public abstract class Breakable : MonoBehaviour, IDestructible
{
    public float m_health = 50f;
    public int m_minToolTier;
    public HitData.DamageModifiers m_damages;

    public void Damage(HitData hit)
    {
        m_health -= hit.Taken(m_damages, m_minToolTier);
        if (m_health <= 0f) Destroy(gameObject);
    }
}

public class Destructible : Breakable { }
public class TreeBase : Breakable { }
public class TreeLog : Breakable { }
public class MineRock : Breakable { }
public class MineRock5 : Breakable { }

public class ZSFX : MonoBehaviour
{
    [NonSerialized] float m_baseVolume = -1f, m_basePitch = -1f;

    AudioSource Source()
    {
        AudioSource audio = GetComponent<AudioSource>();
        if (m_baseVolume < 0f)
        {
            m_baseVolume = audio.volume;
            m_basePitch = audio.pitch;
        }
        return audio;
    }

    public void SetVolumeModifier(float v) { AudioSource a = Source(); a.volume = m_baseVolume * v; }
    public void SetPitchModifier(float p) { AudioSource a = Source(); a.pitch = m_basePitch * p; }
}

/// <summary>A cart: a player attaches to its hitch and pulls it along.</summary>
public class Vagon : MonoBehaviour
{
    public string m_name = "";
    public Transform m_attachPoint;
    public Vector3 m_attachOffset;
    public float m_detachDistance = 2f;
    public Transform m_lineAttachPoints0, m_lineAttachPoints1;
    public float m_baseMass = 20f;
    public Rigidbody[] m_wheels = new Rigidbody[0];
    public float m_hoverOffset;
    public ZSFX[] m_wheelLoops = new ZSFX[0];
    [NonSerialized] Player m_attachedTo;

    public bool IsAttached() => m_attachedTo != null;
    public bool IsAttached(Player player) => m_attachedTo != null && m_attachedTo == player;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || character is not Player player) return false;
        m_attachedTo = IsAttached(player) ? null : player;
        return true;
    }

    void FixedUpdate()
    {
        Rigidbody body = GetComponent<Rigidbody>();
        if (m_attachedTo == null || body == null || m_attachPoint == null) return;
        Transform hands = m_attachedTo.transform;
        Vector3 gap = hands.position + hands.rotation * m_attachOffset - m_attachPoint.position;
        gap.y = 0f;
        if (gap.magnitude > m_detachDistance * 4f) m_attachedTo = null;
        else body.linearVelocity = new Vector3(gap.x * 5f, body.linearVelocity.y, gap.z * 5f);
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public GameObject m_playerPrefab;
    public Vector3 m_spawnPoint;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>Spawns the local player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        Player player = Instantiate(m_playerPrefab, m_spawnPoint, Quaternion.identity).GetComponent<Player>();
        player.m_name = "Player";
        Player.m_localPlayer = player;
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    public TMP_Text m_messageText;
    [NonSerialized] public readonly List<string> m_shown = new();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// The type is ignored: each text replaces the shown one at once and is also written to the
    /// console, where the game places TopLeft and Center messages differently.
    /// </summary>
    public void ShowMessage(MessageType type, string text)
    {
        text = Localization.instance != null ? Localization.instance.Localize(text) : text;
        m_shown.Add(text);
        if (m_messageText != null) m_messageText.text = text;
        Console.WriteLine($"[Message] {text}");
    }
}

public class Localization
{
    public static Localization instance;
    public readonly Dictionary<string, string> m_words = new() { ["$KEY_Use"] = "E", ["$KEY_Attack"] = "Mouse0", ["$msg_inuse"] = "In use" };

    public string Localize(string text)
    {
        foreach (KeyValuePair<string, string> word in m_words) text = text.Replace(word.Key, word.Value);
        return text;
    }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_hasFocus;
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    public bool HasFocus() => m_hasFocus;
}

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public GameObject m_playerPrefab;
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
}
