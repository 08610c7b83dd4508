/*
 * FlashManager attaches this component to a chest that is flashing. Init creates a child object
 * with a point light and, if enabled and a shader is found, a line beam rising from the top of the
 * chest's meshes. With glow on, Init also records each mesh renderer's property block. Update
 * pulses the light, the beam alpha and the emission every frame, and it removes the component once
 * FlashManager no longer lists the chest's ZDOID. OnDestroy restores the recorded blocks and
 * destroys the child object.
 */
using UnityEngine;

namespace StorageNetwork
{
    /// <summary>
    /// One-way flash indicator on a target chest: point light + beam + emission pulse.
    /// The local client owns the material instances (MaterialPropertyBlocks), so no
    /// shared materials are modified. Purely visual.
    /// </summary>
    internal class FlashEffect : MonoBehaviour
    {
        private static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");
        /// <summary>
        /// The material is shared by all instances. The searched flag keeps a failed lookup from
        /// repeating each time a flash starts.
        /// </summary>
        private static Material _beamMaterial;
        private static bool _beamMaterialSearched;

        private ZDOID _id;
        /// <summary>
        /// Empty arrays let the loops in Update and OnDestroy run safely when glow is off.
        /// </summary>
        private Renderer[] _renderers = new Renderer[0];
        private MaterialPropertyBlock[] _originalBlocks = new MaterialPropertyBlock[0];
        private GameObject _fx;
        private Light _light;
        private LineRenderer _beam;
        private MaterialPropertyBlock _block;

        internal void Init(ZDOID id)
        {
            _id = id;
            Color baseColor = Plugin.FlashColor.Value;
            // only actual mesh renderers; skipping particle/line/trail lets the beam below and
            // any other effect prefabs stay exactly as they are
            _renderers = System.Array.FindAll(GetComponentsInChildren<Renderer>(),
                r => r is MeshRenderer || r is SkinnedMeshRenderer);

            // beam base: top of the chest
            Vector3 top = transform.position + Vector3.up;
            // The beam starts at the top center of the union of all mesh bounds. With no mesh
            // renderer, it starts one unit above the pivot.
            if (_renderers.Length > 0)
            {
                Bounds b = _renderers[0].bounds;
                foreach (Renderer r in _renderers)
                {
                    b.Encapsulate(r.bounds);
                }
                top = new Vector3(b.center.x, b.max.y, b.center.z);
            }

            _fx = new GameObject("StorageNetwork_Flash");
            _fx.transform.position = top + Vector3.up * 0.3f;
            // Passing true keeps the world position computed above, and the child then moves with
            // the chest and is destroyed with it.
            _fx.transform.SetParent(transform, true);

            _light = _fx.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = baseColor;
            _light.range = 4f;
            _light.shadows = LightShadows.None;

            if (Plugin.FlashBeam.Value && BeamMaterial() != null)
            {
                _beam = _fx.AddComponent<LineRenderer>();
                _beam.sharedMaterial = _beamMaterial;
                // The two points are fixed in world space at Init, from the top to 12 units above
                // it.
                _beam.useWorldSpace = true;
                _beam.positionCount = 2;
                _beam.SetPosition(0, top);
                _beam.SetPosition(1, top + Vector3.up * 12f);
                _beam.startWidth = 0.15f;
                _beam.endWidth = 0.02f;
                _beam.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                _beam.receiveShadows = false;
            }

            if (Plugin.FlashGlow.Value)
            {
                _block = new MaterialPropertyBlock();
                // The original blocks are captured before any pulse changes them, so OnDestroy can
                // put them back.
                _originalBlocks = new MaterialPropertyBlock[_renderers.Length];
                for (int i = 0; i < _renderers.Length; i++)
                {
                    _originalBlocks[i] = new MaterialPropertyBlock();
                    _renderers[i].GetPropertyBlock(_originalBlocks[i]);
                }
            }
            else
            {
                // With glow off the renderer list is emptied, so Update and OnDestroy skip
                // emission and restore.
                _renderers = new Renderer[0];
            }
        }

        private static Material BeamMaterial()
        {
            if (_beamMaterialSearched)
            {
                return _beamMaterial;
            }
            // The flag is set before the search, so a search that finds nothing is also
            // remembered.
            _beamMaterialSearched = true;
            // try known, always-shipped shaders in order of preference
            string[] candidates =
            {
                "Sprites/Default",
                "UI/Default",
                "Legacy Shaders/Particles/Additive",
                "Unlit/Color",
            };
            foreach (string name in candidates)
            {
                // Shader.Find returns null for a shader that is not available, and the first
                // shader found wins.
                Shader s = Shader.Find(name);
                if (s == null)
                {
                    continue;
                }
                _beamMaterial = new Material(s);
                break;
            }
            if (_beamMaterial == null)
            {
                Plugin.Log.LogWarning("No shader found for the flash beam; only the light will be shown.");
            }
            return _beamMaterial;
        }

        private void Update()
        {
            if (!FlashManager.IsFlashing(_id))
            {
                // Only this component is removed. Its OnDestroy then removes the light and beam
                // and restores the renderers.
                Destroy(this);
                return;
            }
            // The pulse runs from 0 to 1 with a period of 2π/6, about 1.05 s. Example: at pulse 1
            // the light intensity is 3, and at pulse 0 it is 0.6.
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * 6f);
            Color base_ = Plugin.FlashColor.Value;

            if (_light != null)
            {
                _light.intensity = 0.6f + 2.4f * pulse;
            }
            if (_beam != null)
            {
                // Alpha runs from 0.2 to 0.9 at the base and fades to fully transparent at the
                // top.
                Color c = new Color(base_.r, base_.g, base_.b, 0.2f + 0.7f * pulse);
                _beam.startColor = c;
                _beam.endColor = new Color(base_.r, base_.g, base_.b, 0f);
            }
            for (int i = 0; i < _renderers.Length; i++)
            {
                Renderer r = _renderers[i];
                if (r == null)
                {
                    continue;
                }
                // The current block is read first so other properties on it survive. Only the
                // emission is overwritten, scaled from 0.15 to 0.75 of the flash color.
                r.GetPropertyBlock(_block);
                _block.SetColor(EmissionColor, base_ * (0.15f + 0.6f * pulse));
                r.SetPropertyBlock(_block);
            }
        }

        private void OnDestroy()
        {
            for (int i = 0; i < _renderers.Length; i++)
            {
                if (_renderers[i] != null)
                {
                    // The block recorded in Init replaces the emission written by Update.
                    _renderers[i].SetPropertyBlock(_originalBlocks[i]);
                }
            }
            if (_fx != null)
            {
                Destroy(_fx);
            }
        }
    }
}
