/*
 * Prepares the looks and sounds the guns borrow from the game's own prefabs. Vanilla copies the
 * wood and iron beam materials into variants for moving parts, and stores the cart's audio mixer
 * group in shared static state. BoltHits and BombBursts each pick one existing projectile and hand
 * back its hit effect list. Tracer builds a flat-colour material. Vanilla has to run before
 * anything reads Mixer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Audio;

namespace Gunworks
{
    /// Materials for the guns and the shells, and the effects borrowed from
    /// the game's own projectiles. Every material is a fresh copy, a tracer
    /// is a flat colour.
    public static class Looks
    {
        /// <summary>
        /// These slot keys index the dictionary Vanilla returns and also name the copies, as in
        /// "gunworks wood".
        /// </summary>
        public const string Wood = "wood";
        public const string Iron = "iron";

        /// <summary>
        /// Set only once, by the first Vanilla call that finds a usable cart; it stays null until
        /// then and is never cleared.
        /// </summary>
        internal static AudioMixerGroup Mixer;

        /// <summary>
        /// The piece materials the copies are made from:
        /// slot - prefab - material.
        /// </summary>
        private static readonly (string slot, string beam, string material)[] Sources =
        {
            (Wood, "wood_beam",      "woodwall"),
            (Iron, "woodiron_beam",  "Ironbeam_mat"),
        };

        /// <summary>
        /// Returns null as a whole when any source material is missing, so the caller gets either
        /// every slot or none.
        /// </summary>
        internal static Dictionary<string, Material> Vanilla(Dictionary<string, GameObject> byName)
        {
            var materials = new Dictionary<string, Material>();
            foreach (var (slot, beam, material) in Sources)
            {
                // Looks through every renderer, inactive ones included, and every shared material
                // for an exact name match, taking the first.
                var source = byName.TryGetValue(beam, out var prefab)
                    ? prefab.GetComponentsInChildren<Renderer>(true)
                        .SelectMany(r => r.sharedMaterials)
                        .FirstOrDefault(m => m != null && m.name == material)
                    : null;
                // This early return also skips the mixer lookup below.
                if (source == null) return null;
                materials[slot] = Moveable(source, slot);
            }

            // The mixer group of the cart's wheel sounds.
            if (Mixer == null && byName.TryGetValue("Cart", out var cart)
                && cart.GetComponentInChildren<Vagon>(true) is var vagon)
                Mixer = vagon?.m_wheelLoops.FirstOrDefault(z => z != null)?
                    .GetComponent<AudioSource>()?.outputAudioMixerGroup;

            return materials;
        }

        /// A copy of the material, set up for an object that moves.
        private static Material Moveable(Material source, string slot)
        {
            // The copy constructor leaves the game's shared material untouched.
            var material = new Material(source) { name = "gunworks " + slot };
            // A float is set only when the shader exposes that property, so any other shader keeps
            // the copy as it is apart from its name.
            foreach (var (property, value) in new[]
                     {
                         ("_MoveableObject", 1f), ("_TriplanarLocalPos", 1f),
                         ("_ValueNoise", 0f), ("_ValueNoiseVertex", 0f),
                         ("_RippleDistance", 0f),
                     })
                if (material.HasProperty(property)) material.SetFloat(property, value);
            return material;
        }

        /// The hit effects of a bolt, or else of an arrow.
        internal static EffectList BoltHits(IEnumerable<GameObject> vanilla)
        {
            // Only projectiles with at least one hit effect prefab are considered.
            var prefabs = vanilla
                .Select(go => go.GetComponent<Projectile>())
                .Where(p => p != null && p.m_hitEffects != null
                            && p.m_hitEffects.m_effectPrefabs.Length > 0)
                .ToArray();
            // Any name containing "bolt" or "arbalest" beats every arrow, and ties go to
            // enumeration order. The match is case-sensitive here, unlike in BombBursts.
            var projectile = prefabs.FirstOrDefault(p =>
                                 p.name.Contains("bolt") || p.name.Contains("arbalest"))
                             ?? prefabs.FirstOrDefault(p => p.name.Contains("arrow"));
            Guns.Log.LogInfo("gunworks hit effects from " + (projectile != null ? projectile.name : "nothing"));
            return projectile == null ? null : projectile.m_hitEffects;
        }

        /// The hit effects of a bomb: lava, fire or siege bombs first,
        /// ooze bombs last.
        internal static EffectList BombBursts(IEnumerable<GameObject> vanilla)
        {
            var bombs = vanilla
                .Select(go => go.GetComponent<Projectile>())
                .Where(p => p != null && p.m_hitEffects != null
                            && p.m_hitEffects.m_effectPrefabs.Length > 0
                            && p.name.ToLowerInvariant().Contains("bomb"));
            // OrderBy is stable, so the first one in enumeration order wins among equal ranks. For
            // example, "oozebomb" followed by "firebomb" gives ranks 2 and 0, and the fire bomb
            // wins.
            var projectile = bombs.OrderBy(p => Rank(p.name.ToLowerInvariant())).FirstOrDefault();

            Guns.Log.LogInfo("gunworks shell bursts from " + (projectile != null ? projectile.name : "nothing"));
            return projectile == null ? null : projectile.m_hitEffects;
        }

        /// <summary>
        /// A name holding both "fire" and "ooze" ranks 0, because the first test is checked first.
        /// </summary>
        private static int Rank(string name) =>
            name.Contains("lava") || name.Contains("fire") || name.Contains("siege") ? 0
            : name.Contains("ooze") ? 2 : 1;

        /// <summary>A glowing tracer, an additive shader keeps the colour as it is.</summary>
        internal static Material Tracer(Color color)
        {
            var shader = Shader.Find("Legacy Shaders/Particles/Additive")
                         ?? Shader.Find("Sprites/Default");
            // Callers must accept a null material, which leaves rounds without tracers.
            if (shader == null)
            {
                Guns.Log.LogWarning("no shader for the tracers was found, the rounds show no tracers");
                return null;
            }
            var material = new Material(shader) { name = "gunworks tracer" };
            material.color = color;
            return material;
        }
    }
}
