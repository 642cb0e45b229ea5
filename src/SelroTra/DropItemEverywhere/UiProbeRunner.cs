/*
 * Update polls for config reloads every frame. It also reports a HUD probe at 15, 35 and 55
 * seconds of real time, counted from its first frame.
 */
using System;
using UnityEngine;

namespace SelroTra.DropItemEverywhere;

/// <summary>Persistent ticker that polls config reloads and re-probes the HUD at fixed delays.</summary>
public sealed class UiProbeRunner : MonoBehaviour
{
    private static readonly float[] Delays = { 15.0f, 35.0f, 55.0f };
    private int _next;
    private float _startedAt = -1.0f;

    public UiProbeRunner(IntPtr pointer) : base(pointer) { }

    private void Update()
    {
        Plugin.PollConfigReload();

        if (_next >= Delays.Length)
        {
            return;
        }

        // The first frame only records the start time. Once all three delays have fired, only the
        // config poll keeps running.
        if (_startedAt < 0.0f)
        {
            _startedAt = Time.realtimeSinceStartup;
            return;
        }

        if (Time.realtimeSinceStartup - _startedAt < Delays[_next])
        {
            return;
        }

        int index = _next;
        _next++;
        Plugin.ReportUiProbe($"t+{Delays[index]:F0}s");
    }
}
