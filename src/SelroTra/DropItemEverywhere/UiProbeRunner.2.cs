/*
 * A Unity component whose Update polls config reloads every frame and reports one UI probe at each
 * of 15, 35 and 55 seconds after its first Update.
 */
using System;
using UnityEngine;

namespace SelroTra.DropItemEverywhere;

/// <summary>
/// Polls config reloads and runs delayed UI probes for diagnostics.
/// </summary>
public sealed class UiProbeRunner : MonoBehaviour
{
    private static readonly float[] Delays = { 15f, 35f, 55f };
    private int _next;
    private float _startedAt = -1f;

    public UiProbeRunner(IntPtr pointer)
        : base(pointer)
    {
    }

    private void Update()
    {
        Plugin.PollConfigReload();
        if (this._next >= Delays.Length)
        {
            return;
        }
        // The first frame only records the start time; -1 marks it as unset.
        if (this._startedAt < 0f)
        {
            this._startedAt = Time.realtimeSinceStartup;
            return;
        }
        // At most one probe fires per frame, so after a long stall the overdue probes fire on
        // successive frames.
        if (Time.realtimeSinceStartup - this._startedAt < Delays[this._next])
        {
            return;
        }
        var i = this._next;
        this._next++;
        Plugin.ReportUiProbe($"t+{Delays[i]:F0}s");
    }
}
