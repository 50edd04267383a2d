/*
 * Gives each player a faction-coloured glow. Awake caches the Player and marks a dedicated server
 * as suppressed. Update polls the faction once a second, reading the local player's id from
 * ConfigValues and every other player's from FactionMap, and calls ApplyFaction only when the id
 * changes. ApplyFaction builds the particle child on first use, then recolours it. All instances
 * share one glow texture, while each instance owns its material and destroys it.
 */
using System;
using UnityEngine;

namespace ValheimHouseholds
{
    /// <summary>
    /// Per-player particle effect whose colour follows the player's faction.
    /// Built entirely in code: a soft radial-gradient texture is generated once
    /// and cached, and the particle system is a child of the player at chest height.
    /// Suppressed on a dedicated server.
    /// </summary>
    public class FactionParticles : MonoBehaviour
    {
        private const float RefreshInterval = 1.0f;

        private Player _player;
        private ParticleSystem _ps;
        private Material _material;
        /// <summary>
        /// Starting at -1 means the first poll differs from 0 (unassigned), so even an unassigned
        /// player gets the gray colour straight away.
        /// </summary>
        private int _currentFactionId = -1;
        private float _nextRefreshAt = 0f;
        private bool _suppressed = false;

        // Process-wide soft-glow texture, built lazily on first use.
        private static Texture2D _softDotTexture;

        private void Awake()
        {
            _player = GetComponent<Player>();
            try
            {
                // This check runs once; if ZNet.instance is still null here, the component stays
                // unsuppressed for its whole life.
                if (ZNet.instance != null && ZNet.instance.IsDedicated())
                {
                    _suppressed = true;
                }
            }
            catch { }
        }

        private void Update()
        {
            if (_suppressed || _player == null) return;
            // _nextRefreshAt starts at 0, so the first Update polls at once; a poll at Time.time
            // 10.3 defers the next until 11.3.
            if (Time.time < _nextRefreshAt) return;
            _nextRefreshAt = Time.time + RefreshInterval;

            string name = _player.GetPlayerName();
            // Returns without recording anything, so the lookup is retried on the next one-second
            // tick.
            if (string.IsNullOrEmpty(name)) return;

            int factionId = (_player == Player.m_localPlayer)
                ? ConfigValues.LocalFactionId
                : FactionMap.GetFactionId(name);

            // Update has already recorded the new id before ApplyFaction runs, so a failed
            // particle creation is retried only when the faction id changes again.
            if (factionId == _currentFactionId) return;
            _currentFactionId = factionId;
            ApplyFaction(factionId);
        }

        private void OnDestroy()
        {
            // The material was made for this player alone; the glow texture stays shared.
            if (_material != null) Destroy(_material);
        }

        private void ApplyFaction(int factionId)
        {
            if (_ps == null)
            {
                _ps = CreateParticleSystem();
                if (_ps == null) return;
            }
            else
            {
                _ps.gameObject.SetActive(true);
            }

            var main = _ps.main;
            // startColor applies only to newly emitted particles; ones already alive keep the old
            // colour until their 1.5 s lifetime ends.
            main.startColor = FactionColor(factionId);
        }

        // ===== Texture + shader helpers ============================================================

        /// <summary>Lazily builds and caches a small radial soft-glow texture.</summary>
        private static Texture2D GetSoftDotTexture()
        {
            if (HasSoftDotTexture()) return _softDotTexture;

            const int size = 64;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, mipChain: false)
            {
                wrapMode   = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };

            // With size 64, the centre is (31.5, 31.5) and outerR is 32. Pixel (31,31) lies 0.022
            // radii out, giving alpha 0.978² ≈ 0.96. Pixel (0,31) lies 0.98 radii out, giving
            // alpha ≈ 0.0002. Corners fall beyond 1 radius and clamp to 0.
            var center = new Vector2((size - 1) * 0.5f, (size - 1) * 0.5f);
            var outerR = size * 0.5f;
            var pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float d = Vector2.Distance(new Vector2(x, y), center) / outerR;
                    float a = Mathf.Clamp01(1f - d);   // radial falloff
                    a *= a;                            // softer mid-tone
                    pixels[y * size + x] = new Color(1f, 1f, 1f, a);
                }
            }
            tex.SetPixels(pixels);
            // Dropping the CPU-side copy saves memory, but GetPixels can no longer read this
            // texture afterwards.
            tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            _softDotTexture = tex;
            return tex;
        }

        private static bool HasSoftDotTexture()
        {
            return _softDotTexture != null;
        }

        /// <summary>
        /// Picks the first available particle shader, falling back to Sprites/Default.
        /// </summary>
        private static Shader PickParticleShader()
        {
            // Shader.Find returns null for a name it cannot find, so the ?? chain takes the first
            // match. The whole chain is null only if none of these six exist.
            return Shader.Find("Particles/Additive")
                ?? Shader.Find("Mobile/Particles/Additive")
                ?? Shader.Find("Legacy Shaders/Particles/Additive")
                ?? Shader.Find("Particles/Alpha Blended")
                ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended")
                ?? Shader.Find("Sprites/Default");
        }

        /// <summary>Builds the particle-system child object at the player's chest level.</summary>
        private ParticleSystem CreateParticleSystem()
        {
            try
            {
                var shader = PickParticleShader();
                if (shader == null)
                {
                    Plugin.Log.LogWarning("FactionParticles: no usable shader, particles disabled");
                    return null;
                }

                var child = new GameObject("VH_FactionParticles");
                // worldPositionStays false keeps the following localPosition relative to the
                // player rather than to world space.
                child.transform.SetParent(transform, worldPositionStays: false);
                child.transform.localPosition = new Vector3(0f, 1.0f, 0f); // chest height

                var ps = child.AddComponent<ParticleSystem>();
                var main = ps.main;
                main.duration      = 5f;
                main.loop          = true;
                main.startLifetime = 1.5f;
                main.startSize     = 0.25f;
                main.startSpeed    = 0.25f;
                main.maxParticles  = 80;
                // In world space, emitted particles stay where they spawned as the player moves,
                // leaving a short trail behind.
                main.simulationSpace = ParticleSystemSimulationSpace.World;

                var emission = ps.emission;
                emission.rateOverTime = 8f;

                var shape = ps.shape;
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius    = 0.6f;

                var rend = child.GetComponent<ParticleSystemRenderer>();
                // The material is kept in a field so that OnDestroy can release it; the shared
                // texture is not destroyed.
                var mat  = _material = new Material(shader);
                mat.mainTexture = GetSoftDotTexture();
                rend.material   = mat;
                rend.renderMode = ParticleSystemRenderMode.Billboard;
                rend.sortingFudge = -2f;

                return ps;
            }
            catch (Exception e)
            {
                // A null return makes ApplyFaction exit, leaving _ps null.
                Plugin.Log.LogError($"FactionParticles: creation failed: {e.Message}");
                return null;
            }
        }

        private static Color FactionColor(int factionId)
        {
            // Ids 1 to 3 match the range FactionMap.Replace accepts; any other id, 0 included,
            // falls to gray. The 0.6 alpha is multiplied by the texture's radial alpha.
            switch (factionId)
            {
                case 1: return new Color(1f, 0f, 0f, 0.6f);      // Red
                case 2: return new Color(1f, 1f, 1f, 0.6f);      // White
                case 3: return new Color(0f, 0f, 1f, 0.6f);      // Blue
                default: return new Color(0.5f, 0.5f, 0.5f, 0.6f); // Gray
            }
        }
    }
}
