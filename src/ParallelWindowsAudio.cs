/*
 * Plays 16-bit 44.1 kHz stereo PCM through the winmm waveOut API, opening one device handle per
 * sound so up to 16 sounds can overlap. Each Voice owns its handle, its unmanaged header and its
 * sample buffer. Play allocates and submits these. Tick polls each header's done flag or expiry
 * time and frees finished voices, and Stop resets and frees them all. Release undoes the steps in
 * reverse order and returns false when a winmm call fails. The voice then stays in the list, so a
 * later Tick or Stop can retry. Play and Tick must be given the same clock.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using Random = UnityEngine.Random;

namespace QuestForge
{
    internal sealed class ParallelWindowsAudio
    {
        /// <summary>
        /// Mirrors the WAVEFORMATEX layout. Pack = 2 gives the packed 18-byte struct that winmm
        /// expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)] private struct WaveFormat
        {
            public ushort tag, channels;
            public uint samples, bytes;
            public ushort align, bits, extra;
        }
        /// <summary>
        /// Mirrors WAVEHDR. The pointer-sized fields use IntPtr and UIntPtr so the layout matches
        /// in both 32-bit and 64-bit processes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct WaveHeader
        {
            public IntPtr data;
            public uint length, recorded;
            public UIntPtr user;
            public uint flags, loops;
            public IntPtr next;
            public UIntPtr reserved;
        }
        private static readonly uint headerSize = (uint)Marshal.SizeOf(typeof(WaveHeader));
        /// <summary>
        /// This offset lets Tick read the flags word that winmm updates in unmanaged memory without
        /// marshaling the whole header back.
        /// </summary>
        private static readonly int flagsOffset = Marshal.OffsetOf(typeof(WaveHeader), "flags").ToInt32();
        [DllImport("winmm.dll")] private static extern uint waveOutOpen(out IntPtr handle, uint device,
            ref WaveFormat format, UIntPtr callback, UIntPtr instance, uint flags);
        [DllImport("winmm.dll")] private static extern uint waveOutPrepareHeader(IntPtr handle, IntPtr header, uint size);
        [DllImport("winmm.dll")] private static extern uint waveOutWrite(IntPtr handle, IntPtr header, uint size);
        [DllImport("winmm.dll")] private static extern uint waveOutUnprepareHeader(IntPtr handle, IntPtr header, uint size);
        [DllImport("winmm.dll")] private static extern uint waveOutReset(IntPtr handle);
        [DllImport("winmm.dll")] private static extern uint waveOutClose(IntPtr handle);
        private sealed class Voice
        {
            public IntPtr handle = IntPtr.Zero, header = IntPtr.Zero, data = IntPtr.Zero;
            public bool prepared, submitted;
            public float expires;
        }
        private readonly List<Voice> voices = new List<Voice>();
        internal int Count { get { return voices.Count; } }
        private static void Check(uint result, string operation)
        {
            if (result != 0) throw new InvalidOperationException(operation + " returned " + result);
        }
        /// <summary>
        /// A submitted voice is reset only when stop is true, because unpreparing a buffer that is
        /// still playing fails. Memory is freed only after the handle closes, because the device
        /// may read the buffers until then.
        /// </summary>
        private static bool Release(Voice v, bool stop)
        {
            if (v.handle != IntPtr.Zero)
            {
                if (v.submitted && stop && waveOutReset(v.handle) != 0) return false;
                if (v.prepared)
                {
                    if (waveOutUnprepareHeader(v.handle, v.header, headerSize) != 0) return false;
                    v.prepared = false;
                    // Clearing submitted here means a retry after a later failure does not reset
                    // the handle again.
                    v.submitted = false;
                }
                if (waveOutClose(v.handle) != 0) return false;
                v.handle = IntPtr.Zero;
            }
            if (v.header != IntPtr.Zero) { Marshal.FreeHGlobal(v.header); v.header = IntPtr.Zero; }
            if (v.data != IntPtr.Zero) { Marshal.FreeHGlobal(v.data); v.data = IntPtr.Zero; }
            return true;
        }
        internal void Play(byte[] pcm, float now)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                throw new PlatformNotSupportedException("Windows event audio unavailable.");
            // One 16-bit stereo frame is 4 bytes, so the length must be a whole number of frames.
            if (pcm == null || pcm.Length == 0 || pcm.Length % 4 != 0) throw new ArgumentException("Invalid stereo PCM.");
            Tick(now);
            // Sounds beyond 16 concurrent voices are dropped silently rather than throwing.
            if (voices.Count >= 16) return;
            // Playback lasts bytes divided by 176400 bytes per second, plus 5 seconds of slack.
            // For example, 352800 bytes is 2 seconds, so the voice expires at now + 7.
            Voice v = new Voice { expires = now + pcm.Length / 176400f + 5f };
            try
            {
                WaveFormat format = new WaveFormat { tag = 1, channels = 2, samples = 44100,
                    bytes = 176400, align = 4, bits = 16, extra = 0 };
                // uint.MaxValue selects the default wave mapper device. No callback is registered,
                // so completion is found only by polling in Tick.
                Check(waveOutOpen(out v.handle, uint.MaxValue, ref format, UIntPtr.Zero, UIntPtr.Zero, 0),
                    "waveOutOpen");
                v.data = Marshal.AllocHGlobal(pcm.Length);
                Marshal.Copy(pcm, 0, v.data, pcm.Length);
                v.header = Marshal.AllocHGlobal((int)headerSize);
                // All other header fields start at zero, including flags, before the header is
                // prepared.
                Marshal.StructureToPtr(new WaveHeader { data = v.data, length = (uint)pcm.Length }, v.header, false);
                Check(waveOutPrepareHeader(v.handle, v.header, headerSize), "waveOutPrepareHeader");
                v.prepared = true;
                Check(waveOutWrite(v.handle, v.header, headerSize), "waveOutWrite");
                v.submitted = true;
                voices.Add(v);
            }
            catch
            {
                // If cleanup fails, the voice is kept in the list so that Tick or Stop can retry
                // freeing it.
                if (!Release(v, true)) voices.Add(v);
                throw;
            }
        }
        internal void Tick(float now)
        {
            for (int i = voices.Count - 1; i >= 0; i--)
            {
                Voice v = voices[i];
                // A voice counts as done if it was never submitted or if winmm has set the done
                // bit, the lowest bit of flags.
                bool done = !v.submitted ||
                    (Marshal.ReadInt32(v.header, flagsOffset) & 0x00000001) != 0;
                bool expired = now >= v.expires;
                // A voice that expired before finishing is reset before it is released. A finished
                // voice is closed without a reset.
                if ((done || expired) && Release(v, expired && !done)) voices.RemoveAt(i);
            }
        }
        internal void Stop()
        {
            // Voices whose release fails stay in the list, so Count can remain above zero after
            // Stop.
            for (int i = voices.Count - 1; i >= 0; i--)
                if (Release(voices[i], true)) voices.RemoveAt(i);
        }
    }
}
