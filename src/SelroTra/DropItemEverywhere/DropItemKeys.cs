using System;
using UnityEngine;

namespace SelroTra.DropItemEverywhere;

/// <summary>
/// Input access for the drop keys. Reads Unity's Input directly.
/// A failure is cached so that the call is not repeated in the same session.
/// </summary>
static class DropItemKeys
{
    private static bool _inputUnavailable;

    /// <summary>Whether the specified key is held.</summary>
    internal static bool IsHeld(KeyCode key)
    {
        // Once GetKey has thrown, every key reads as not held for the rest of the session.
        if (_inputUnavailable)
        {
            return false;
        }

        try
        {
            return Input.GetKey(key);
        }
        catch (Exception ex)
        {
            _inputUnavailable = true;
            Plugin.Logger?.LogError(
                $"UnityEngine.Input.GetKey({key}) is unavailable; drop keys are disabled for this session: {ex}");
            return false;
        }
    }

    /// <summary>
    /// Whether this build has a reachable Input API.
    /// </summary>
    internal static bool Probe()
    {
        try
        {
            // KeyCode.None only exercises the call; the result is ignored.
            _ = Input.GetKey(KeyCode.None);
            return true;
        }
        catch (Exception ex)
        {
            _inputUnavailable = true;
            Plugin.Logger?.LogError(
                $"UnityEngine.Input is not reachable in this build; drop keys are disabled: {ex}");
            return false;
        }
    }

    /// <summary>
    /// Default bindings; these fields are not readonly, so they can be reassigned at runtime.
    /// </summary>
    internal static KeyCode Container = KeyCode.E;   // Storage in container
    internal static KeyCode Place = KeyCode.G;       // Surface placement
}
