/*
 * Lists PortAudio devices, optionally filtered by direction. List takes the shared PortAudioGate
 * lock, initializes PortAudio, takes a snapshot of device info, and terminates PortAudio only if
 * its own Initialize succeeded. Any failure gives an empty list instead of an exception.
 */
using System;
using System.Collections.Generic;
using TelreLia.Core;
using PortAudioSharp;

namespace TelreLia.MediaNode.Audio;

public sealed record PortAudioDeviceInfo(
    int Index,
    string Name,
    int MaxInputChannels,
    int MaxOutputChannels,
    int DefaultSampleRate,
    bool IsDefaultInput,
    bool IsDefaultOutput,
    string Direction);

public static class PortAudioDevices
{
    public static IReadOnlyList<PortAudioDeviceInfo> List(string? direction = null)
    {
        // The lock keeps this Initialize/Terminate pair from overlapping other code that takes
        // PortAudioGate.Lock.
        lock (PortAudioGate.Lock)
        {
            var initializedHere = false;
            try
            {
                PortAudio.Initialize();
                // Set only after Initialize returns, so a failed Initialize is never followed by
                // Terminate.
                initializedHere = true;
                return Snapshot(direction);
            }
            catch
            {
                return Array.Empty<PortAudioDeviceInfo>();
            }
            finally
            {
                if (initializedHere)
                {
                    try { PortAudio.Terminate(); } catch { }
                }
            }
        }
    }

    private static List<PortAudioDeviceInfo> Snapshot(string? direction)
    {
        // Null, blank or "both" select both directions, and "input" or "output" select one; any
        // other string selects neither, so the filters below keep every device that has a channel.
        var wantInput = string.IsNullOrWhiteSpace(direction)
                        || direction.Equals("input", StringComparison.OrdinalIgnoreCase)
                        || direction.Equals("both", StringComparison.OrdinalIgnoreCase);
        var wantOutput = string.IsNullOrWhiteSpace(direction)
                         || direction.Equals("output", StringComparison.OrdinalIgnoreCase)
                         || direction.Equals("both", StringComparison.OrdinalIgnoreCase);
        var list = new List<PortAudioDeviceInfo>();

        int n;
        int defaultIn;
        int defaultOut;
        try
        {
            n = PortAudio.DeviceCount;
            defaultIn = PortAudio.DefaultInputDevice;
            defaultOut = PortAudio.DefaultOutputDevice;
        }
        catch
        {
            return list;
        }

        // A device whose info throws is skipped, so Index keeps PortAudio's numbering and the list
        // can have gaps.
        for (var i = 0; i < n; i++)
        {
            PortAudioSharp.DeviceInfo info;
            try { info = PortAudio.GetDeviceInfo(i); }
            catch { continue; }

            var hasIn = info.maxInputChannels > 0;
            var hasOut = info.maxOutputChannels > 0;

            // The filter applies only when exactly one direction is wanted: for "input", a device
            // with 2 in and 0 out is kept and one with 0 in and 2 out is skipped.
            if (wantInput && !wantOutput && !hasIn) continue;
            if (wantOutput && !wantInput && !hasOut) continue;
            if (!hasIn && !hasOut) continue;

            var dir = hasIn && hasOut ? "both" : hasIn ? "input" : "output";
            list.Add(new PortAudioDeviceInfo(
                Index: i,
                Name: string.IsNullOrWhiteSpace(info.name) ? $"Device {i}" : info.name,
                MaxInputChannels: info.maxInputChannels,
                MaxOutputChannels: info.maxOutputChannels,
                DefaultSampleRate: (int)info.defaultSampleRate,
                IsDefaultInput: i == defaultIn,
                IsDefaultOutput: i == defaultOut,
                Direction: dir));
        }

        return list;
    }
}
