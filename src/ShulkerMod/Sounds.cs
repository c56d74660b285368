/*
 * Plays named sound effects outside Unity's audio system. Load reads each name's WAV variants once
 * into clips. Play picks a random variant, scales it by gain and volume, and queues it. A single
 * background thread then opens one output device per sound, writes the samples, and polls for
 * finished buffers to release. Voice's live list is touched only by that thread, through Start and
 * Reap. On quit, the queue is completed and the worker frees every voice on its way out.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;

namespace ShulkerMod
{
    // The shulker's sounds, played through winmm's waveOut* directly (16-bit PCM
    // WAVs under art/sounds, loaded once).
    internal class Sounds : MonoBehaviour
    {
        /// <summary>
        /// The persistent host makes Load a one-time call and receives OnApplicationQuit.
        /// </summary>
        private static Sounds host;
        /// <summary>
        /// Only the first playback failure is logged, and only the first six successful plays are
        /// logged.
        /// </summary>
        private static bool warned;
        private static Thread worker;
        private static int logged;

        // Per-name gain.
        private static readonly Dictionary<string, float> Gain = new Dictionary<string, float> {
            { "open", 0.35f }, { "close", 0.35f }, { "shoot", 0.7f }, { "hit", 0.8f },
            { "pop", 0.5f }, { "hurt", 0.7f }, { "hurt_closed", 0.7f }, { "teleport", 0.6f },
            { "ambient", 0.6f },
        };

        private class Clip { public short[] pcm; public int channels; public int rate; }
        /// <summary>
        /// Maps each name to its loaded variants. Only names listed in Gain are ever looked for.
        /// </summary>
        private static readonly Dictionary<string, List<Clip>> clips = new Dictionary<string, List<Clip>>();
        private static readonly System.Random rng = new System.Random();
        private static readonly System.Collections.Concurrent.BlockingCollection<Request>
            queue = new System.Collections.Concurrent.BlockingCollection<Request>();

        // ---- Windows waveOut P/Invoke -----------------------------------------------------
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        private struct WAVEFORMATEX {
            public ushort wFormatTag, nChannels;
            public uint nSamplesPerSec, nAvgBytesPerSec;
            public ushort nBlockAlign, wBitsPerSample, cbSize;
        }
        [StructLayout(LayoutKind.Sequential)]
        private struct WAVEHDR {
            public IntPtr lpData;
            public uint dwBufferLength, dwBytesRecorded;
            public IntPtr dwUser;
            public uint dwFlags, dwLoops;
            public IntPtr lpNext, reserved;
        }
        /// <summary>
        /// WAVE_MAPPER lets Windows choose the default output device. WHDR_DONE is the header flag
        /// the driver sets once a buffer has finished playing.
        /// </summary>
        private const uint WAVE_MAPPER = 0xFFFFFFFF;
        private const int WHDR_DONE = 0x1;

        [DllImport("winmm.dll")] private static extern int waveOutOpen(
            out IntPtr hwo, uint dev, ref WAVEFORMATEX fmt, IntPtr cb, IntPtr inst, uint flags);
        [DllImport("winmm.dll")] private static extern int waveOutPrepareHeader(IntPtr hwo, IntPtr hdr, uint size);
        [DllImport("winmm.dll")] private static extern int waveOutUnprepareHeader(IntPtr hwo, IntPtr hdr, uint size);
        [DllImport("winmm.dll")] private static extern int waveOutWrite(IntPtr hwo, IntPtr hdr, uint size);
        [DllImport("winmm.dll")] private static extern int waveOutReset(IntPtr hwo);
        [DllImport("winmm.dll")] private static extern int waveOutClose(IntPtr hwo);

        private class Voice
        {
            /// <summary>
            /// Each voice owns its own device handle, its header and its sample buffer in unmanaged
            /// memory.
            /// </summary>
            private IntPtr dev, hdr, data;
            private static readonly List<Voice> live = new List<Voice>();
            private static readonly int HdrSize = Marshal.SizeOf(typeof(WAVEHDR));
            /// <summary>
            /// This offset lets Reap read dwFlags straight from unmanaged memory without
            /// marshalling the whole header.
            /// </summary>
            private static readonly int FlagsOffset =
                (int)Marshal.OffsetOf(typeof(WAVEHDR), "dwFlags");

            public static void Start(Clip c, float vol) {
                var fmt = new WAVEFORMATEX {
                    wFormatTag = 1, nChannels = (ushort)c.channels, nSamplesPerSec = (uint)c.rate,
                    wBitsPerSample = 16, nBlockAlign = (ushort)(c.channels * 2),
                    nAvgBytesPerSec = (uint)(c.rate * c.channels * 2), cbSize = 0,
                };
                var pcm = new short[c.pcm.Length];
                // Gain and volume are at most 1 here, so scaling stays within the short range. For
                // example, 20000·0.35 gives 7000.
                for (int i = 0; i < pcm.Length; i++) pcm[i] = (short)(c.pcm[i] * vol);
                // No callback is registered, so completion is found only by Reap polling the
                // header flags.
                int r = waveOutOpen(out IntPtr h, WAVE_MAPPER, ref fmt, IntPtr.Zero, IntPtr.Zero, 0);
                if (r != 0) throw new Exception($"waveOutOpen error {r}");
                var v = new Voice {
                    dev = h,
                    data = Marshal.AllocHGlobal(pcm.Length * 2),
                    hdr = Marshal.AllocHGlobal(HdrSize),
                };
                Marshal.Copy(pcm, 0, v.data, pcm.Length);
                Marshal.StructureToPtr(new WAVEHDR {
                    lpData = v.data, dwBufferLength = (uint)(pcm.Length * 2),
                }, v.hdr, false);
                live.Add(v); // keep the buffers alive until the replay finishes
                // If prepare or write fails, the voice is stopped, freed and dropped, and the
                // exception reaches the worker's handler.
                if ((r = waveOutPrepareHeader(h, v.hdr, (uint)HdrSize)) != 0
                    || (r = waveOutWrite(h, v.hdr, (uint)HdrSize)) != 0) {
                    v.Free(true); live.Remove(v);
                    throw new Exception($"waveOut error {r}");
                }
            }

            public static void Reap(bool all) {
                // The loop walks backward so that RemoveAt does not skip entries. With all set,
                // unfinished voices are also freed, and they are reset first because they are
                // still playing.
                for (int i = live.Count - 1; i >= 0; i--) {
                    var v = live[i];
                    uint flags = (uint)Marshal.ReadInt32(v.hdr, FlagsOffset);
                    if ((flags & WHDR_DONE) == 0 && !all) continue;
                    v.Free((flags & WHDR_DONE) == 0);
                    live.RemoveAt(i);
                }
            }

            private void Free(bool stop) {
                if (stop) waveOutReset(dev);
                waveOutUnprepareHeader(dev, hdr, (uint)HdrSize);
                waveOutClose(dev);
                Marshal.FreeHGlobal(hdr);
                Marshal.FreeHGlobal(data);
            }
        }

        private struct Request {
            public Clip clip;
            public float vol;
            public string name;
        }

        public static void Load(string pluginDir)
        {
            // The host is created before the folder check, so a second call returns early even
            // when there is no sounds folder.
            if (host) return;
            var go = new GameObject("ShulkerModSounds");
            DontDestroyOnLoad(go);
            host = go.AddComponent<Sounds>();

            var dir = System.IO.Path.Combine(pluginDir, "art", "sounds");
            if (!System.IO.Directory.Exists(dir)) {
                Plugin.Log.LogInfo("No sounds folder (" + dir + "); shulker is silent.");
                return;
            }
            var loaded = new List<string>();
            foreach (var name in Gain.Keys) {
                // Unnumbered first, then the numbered variants.
                var several = new List<Clip>();
                // For example, "hit" tries hit.wav and then hit1.wav through hit9.wav, keeping
                // every variant that reads correctly.
                foreach (var variant in Variants(name)) {
                    var path = System.IO.Path.Combine(dir, variant + ".wav");
                    if (!System.IO.File.Exists(path)) continue;
                    var c = ReadWav(path);
                    if (c != null) { several.Add(c); continue; }
                    Plugin.Log.LogWarning("Not a 16-bit PCM WAV: " + path);
                }
                if (several.Count > 0) { clips[name] = several; loaded.Add(name + " x" + several.Count); }
            }
            Plugin.Log.LogInfo("Sounds: " + (loaded.Count > 0 ? string.Join(", ", loaded)
                : "none found") + " (played via Windows waveOut)");
        }

        private static IEnumerable<string> Variants(string name) {
            yield return name;
            for (int i = 1; i <= 9; i++) yield return name + i;
        }

        public static void Play(string name)
        {
            // Names missing from Gain play at 0.7.
            float gain = Gain.TryGetValue(name, out var g) ? g : 0.7f;
            if (!clips.TryGetValue(name, out var several) && name == "pop")
                clips.TryGetValue("hit", out several); // no pop sample falls back to the hit
            if (several == null || several.Count == 0) return;
            var clip = several[rng.Next(several.Count)];
            // For example, SoundVolume 0.8 times the hit gain of 0.8 gives 0.64. A zero result
            // skips the queue entirely.
            var vol = Mathf.Clamp01(Plugin.SoundVolume.Value * gain);
            if (vol <= 0f) return;
            // Playback happens on a background worker thread.
            EnsureWorker();
            queue.Add(new Request { clip = clip, vol = vol, name = name });
        }

        private static void EnsureWorker()
        {
            // The worker is started lazily by the first Play. It is a background thread, so it
            // cannot keep the process alive.
            if (worker != null) return;
            worker = new Thread(WorkerLoop) { IsBackground = true, Name = "ShulkerModSounds" };
            worker.Start();
        }

        private static void WorkerLoop()
        {
            try
            {
                // The loop exits once adding is completed and the queue is drained. The 30 ms
                // timeout lets Reap run regularly even when no sounds arrive.
                while (!queue.IsCompleted)
                {
                    if (queue.TryTake(out var r, 30))
                    {
                        try { Voice.Start(r.clip, r.vol);
                            if (logged < 6) { logged++;
                                Plugin.Log.LogInfo($"Sound '{r.name}' playing (vol {r.vol:0.00})"); }
                        }
                        catch (Exception e) {
                            if (!warned) { warned = true; Plugin.Log.LogWarning("Sound playback failed: " + e.Message); } }
                    }
                    Voice.Reap(false);
                }
            }
            finally
            {
                // Anything still playing is stopped and released when the loop ends or throws.
                Voice.Reap(true);
            }
        }

        private void OnApplicationQuit()
        {
            queue.CompleteAdding();
            // Waits at most 300 ms for the worker to drain and free its voices.
            worker?.Join(300);
        }

        // Pull the data chunk out of a RIFF/WAVE; only uncompressed 16-bit PCM gets through.
        private static Clip ReadWav(string path)
        {
            try {
                using (var r = new System.IO.BinaryReader(System.IO.File.OpenRead(path))) {
                    if (new string(r.ReadChars(4)) != "RIFF") return null;
                    r.ReadInt32();
                    if (new string(r.ReadChars(4)) != "WAVE") return null;
                    int ch = 0, rate = 0, bits = 0, format = 0;
                    // Walks the RIFF chunks, jumping to each chunk's end. Odd sizes are padded by
                    // one byte, so a 7-byte chunk advances 8.
                    while (r.BaseStream.Position + 8 <= r.BaseStream.Length) {
                        string id = new string(r.ReadChars(4));
                        int size = r.ReadInt32();
                        long next = r.BaseStream.Position + size + (size & 1);
                        if (id == "fmt ") {
                            format = r.ReadInt16(); ch = r.ReadInt16(); rate = r.ReadInt32();
                            // The byte-rate and block-align fields are read and discarded.
                            r.ReadInt32(); r.ReadInt16(); bits = r.ReadInt16();
                        } else if (id == "data") {
                            // A "fmt " chunk must come before "data". Otherwise format is still 0
                            // and the file is rejected.
                            if (format != 1 || bits != 16 || ch < 1 || ch > 2) return null;
                            // Each sample is two bytes, so a 1000-byte chunk gives 500 shorts,
                            // interleaved by channel when there are two.
                            var pcm = new short[size / 2];
                            for (int i = 0; i < pcm.Length; i++) pcm[i] = r.ReadInt16();
                            return new Clip { pcm = pcm, channels = ch, rate = rate };
                        }
                        r.BaseStream.Position = next;
                    }
                }
            } catch (Exception e) { Plugin.Log.LogWarning("Could not read " + path + ": " + e.Message); }
            return null;
        }
    }
}
