using System;
using UnityEngine;

namespace SelroTra.DropItemEverywhere;

/// <summary>
/// Semi-transparent target preview of the item to be placed.
/// The preview prefab pooled by ItemSpawnManager is instantiated at the placement, its colliders
/// are disabled, its bodies made kinematic and its materials tinted translucent.
/// </summary>
static class DropPreview
{
    // Index of the preview item mode in ItemSpawnManager's prefab table.
    internal const int PreviewItemMode = 2;

    // Alpha of the ghost tint.
    private const float GhostAlpha = 0.25f;

    /// <summary>
    /// After a reported failure Show does nothing for 30 s instead of retrying every frame.
    /// </summary>
    private const float RetrySeconds = 30f;

    private static GameObject _ghost;
    private static int _ghostItemCrc;
    private static float _retryAt;
    private static bool _reported;

    /// <summary>
    /// Show the preview. The same CRC keeps the same ghost,
    /// so only its transform is refreshed; a different CRC rebuilds it.
    /// </summary>
    internal static void Show(
        ItemEquippable item,
        Vector3 position,
        Quaternion rotation)
    {
        // A missing config entry leaves the preview enabled.
        if (Plugin.ShowGhostPreview != null
            && !Plugin.ShowGhostPreview.Value)
        {
            Hide();
            return;
        }

        // Real time keeps the back-off running while game time is paused or scaled.
        if (Time.realtimeSinceStartup < _retryAt)
        {
            return;
        }

        try
        {
            if (!TryGetItemCrc(item, out var crc))
            {
                Hide();
                return;
            }

            // A ghost destroyed elsewhere compares equal to null under Unity's overload and is
            // rebuilt.
            if (_ghost == null || _ghostItemCrc != crc)
            {
                Hide();

                var prefab = ResolvePrefab(crc);
                if (prefab == null)
                {
                    return; // not pooled yet
                }

                // Spawned at the target pose so it does not appear at the prefab's position first.
                _ghost = UnityEngine.Object.Instantiate(prefab, position, rotation);
                _ghostItemCrc = crc;
                DisableGhostInteraction(_ghost);
                ApplyGhostLook(_ghost);
            }

            var tr = _ghost.transform;
            tr.position = position;
            tr.rotation = rotation;
        }
        catch (Exception ex)
        {
            Report("Failed to draw the placement preview: ", ex);
            Hide();
        }
    }

    /// <summary>Dispose the ghost and reset the cache.</summary>
    internal static void Hide()
    {
        if (_ghost == null)
        {
            // Clearing the CRC even without a ghost forces a rebuild on the next Show.
            _ghostItemCrc = 0;
            return;
        }

        try
        {
            UnityEngine.Object.Destroy(_ghost);
            // The material copies that ApplyGhostLook took from Renderer.materials outlive the
            // object. Destroy waits for the end of the frame, so the renderers still hand them over.
            foreach (var r in _ghost.GetComponentsInChildren<Renderer>(true))
            {
                foreach (var mat in r.materials)
                {
                    if (mat != null)
                    {
                        UnityEngine.Object.Destroy(mat);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Report("Failed to destroy the placement preview: ", ex);
        }

        // Reference and CRC are cleared even when Destroy threw, so the next Show starts fresh.
        _ghost = null;
        _ghostItemCrc = 0;
    }

    private static bool TryGetItemCrc(ItemEquippable item, out int crc)
    {
        crc = 0;
        if (item == null)
        {
            return false;
        }

        // Without a data block there is no CRC
        if (item.ItemDataBlock == null)
        {
            return false;
        }

        // A zero CRC counts as no CRC and hides the preview.
        crc = (int)item.Get_pItemData().itemID_gearCRC;
        return crc != 0;
    }

    private static GameObject ResolvePrefab(int crc)
    {
        var perItemMode = ItemSpawnManager.m_loadedPrefabsPerItemMode;
        if (perItemMode == null || perItemMode.Length <= PreviewItemMode
            || perItemMode[PreviewItemMode] == null)
        {
            return null;
        }

        // The CRC was stored as int; casting back to uint keeps the same bits for the lookup.
        var prefabs = perItemMode[PreviewItemMode][(uint)crc];
        if (prefabs == null || prefabs.Count < 1)
        {
            return null;
        }

        // Only the first pooled prefab is used.
        return prefabs[0];
    }

    private static void DisableGhostInteraction(GameObject ghost)
    {
        var colliders = ghost.GetComponentsInChildren<Collider>(true);
        for (var i = 0; i < colliders.Length; i++)
        {
            var col = colliders[i];
            if (col != null)
            {
                col.enabled = false;
            }
        }

        var bodies = ghost.GetComponentsInChildren<Rigidbody>(true);
        for (var i = 0; i < bodies.Length; i++)
        {
            var body = bodies[i];
            if (body != null)
            {
                body.isKinematic = true;
            }
        }
    }

    private static void ApplyGhostLook(GameObject ghost)
    {
        // If the transparent shader is missing, materials keep their own shader.
        var ghostShader = Shader.Find("Transparent/Diffuse");
        var renderers = ghost.GetComponentsInChildren<Renderer>(true);
        for (var i = 0; i < renderers.Length; i++)
        {
            var r = renderers[i];
            if (r == null)
            {
                continue;
            }

            // the ghost neither casts nor receives shadows
            r.shadowCastingMode =
                UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;

            // Renderer.materials returns per-renderer instances, so retinting leaves the prefab's
            // shared materials unchanged.
            var materials = r.materials;
            for (var m = 0; m < materials.Length; m++)
            {
                var mat = materials[m];
                if (mat == null)
                {
                    continue;
                }

                if (ghostShader != null)
                {
                    mat.shader = ghostShader;
                }

                var tint = Color.black;
                mat.color = tint.AlphaMultiplied(GhostAlpha);
            }
        }
    }

    private static void Report(string prefix, Exception exception)
    {
        _retryAt = Time.realtimeSinceStartup + RetrySeconds;
        // Only the first failure of the session is logged; later ones only extend the back-off.
        if (!_reported)
        {
            _reported = true;
            Plugin.Logger?.LogError(prefix + exception);
        }
    }
}
