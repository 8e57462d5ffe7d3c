/*
 * Supplies the gore sound effects for the self-stab ability, keyed by Kind. On first use,
 * EnsureReady builds a pool of twelve 2D AudioSources on a scene-persistent object and fills a
 * clip table for every Kind. For most kinds it uses WAV recordings from the plugin's sounds
 * folder, whole or as slices, and falls back to deterministic synthesized clips when a file is
 * missing or unreadable. Play throttles each kind by a minimum gap, takes the next pool source in
 * turn, picks a random clip from the kind's set, and scales pitch and volume by per-kind bases,
 * the caller's factors and the game's own volume settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace MiraVia.Abilities.SelfStab
{
    /// <summary>
    /// Kanla ilgili sesler. <c>sounds/</c> klasorundeki WAV dosyalari varsa ONLAR calinir (ses tasarimcisindan
    /// gelen kayit); dosya yoksa ayni etkiler yerinde sentezlenir. Asla atilmaz.
    /// </summary>
    internal static class BloodSounds
    {
        /// <summary>
        /// Rate for every synthesized buffer and the default rate when a WAV has no fmt chunk;
        /// BandPass also uses it to turn hertz into radians per sample.
        /// </summary>
        private const int SampleRate = 44100;

        /// <summary>
        /// Each value is a key into baseVolume, minGap and clips. Play indexes the first two with
        /// [], so a kind with no entry throws, and Play's catch only logs it.
        /// </summary>
        public enum Kind
        {
            Draw,        // bicagi cekme
            Heartbeat,   // kalp atisi yuklenmesi
            Stab,        // bicak et yirtiyor - uz, robotik, agiz kapali, insan sesi YOK
            Splat,       // ciktiginda payla'tirma pisligi - bastirilan kanamanin patlamasi
            Collapse,    // dusus: yere yik, ard arda atan kalp atislari solarak bitiyor
            Boom,        // olum: bastiran kanama patlamasi
            Whoosh,      // bicak havalanma
            Melt,        // cisirma
            Squelch,     // jel sallanma
            Gush,        // kacis: birikmis kanin ciktigi gurultu
            Gurgle,      // dusus: kabaran gurultu
            Sizzle,      // yapiskan cisirtiya ates
            Hiss,        // cisirtinin ates uzeri
            Crunch,      // asit isirtisi
            Pop,         // bicak ciktiginda kopma
            DeathSplatter, // kanin patlamasi — dususun cok gorsel duymasin, birebir kalp sesi
            Bleed,       // bleed biter: kan vuruyor/aciyor
            StabSquelch, // et donmus sirat yuzeyine baski + degdigi kadar kan firliyor
            HeartLoop,   // hayat barinda bekleyen kalbin kisik, degisken atisi
            BloodSplatter, // doktorun olum hazirligi: kan vuruyor/patlatiyor
            FleshHit     // dismana bicak atarken etten geldigini anlatan mat sik darbe
        }

        // Son calinan zaman / minimum aralik — animasyonun her karesinde sapirtmayi onler
        private static readonly Dictionary<Kind, float> lastPlayed = new();
        /// <summary>
        /// Per-kind loudness before the caller's factor and GameVolume are applied; the product is
        /// clamped to 0..1 in Play.
        /// </summary>
        private static readonly Dictionary<Kind, float> baseVolume = new()
        {
            { Kind.Draw, 0.5f }, { Kind.Heartbeat, 1.0f }, { Kind.Stab, 1.0f },
            { Kind.Splat, 0.3f }, { Kind.Collapse, 0.85f }, { Kind.Boom, 0.9f }, { Kind.Whoosh, 0.45f },
            { Kind.Melt, 0.5f }, { Kind.Squelch, 0.75f }, { Kind.Gush, 0.7f }, { Kind.Gurgle, 0.75f },
            { Kind.Sizzle, 0.45f }, { Kind.Hiss, 0.55f }, { Kind.Crunch, 0.85f }, { Kind.Pop, 0.7f },
            { Kind.DeathSplatter, 1.0f }, { Kind.Bleed, 0.7f }, { Kind.StabSquelch, 1.0f },
            { Kind.HeartLoop, 1.0f }, { Kind.BloodSplatter, 1.0f }, { Kind.FleshHit, 0.85f }
        };
        /// <summary>
        /// Minimum seconds, in unscaled time, between two plays of the same kind; a request inside
        /// the gap is dropped, not queued.
        /// </summary>
        private static readonly Dictionary<Kind, float> minGap = new()
        {
            { Kind.Draw, 0.2f }, { Kind.Heartbeat, 0.12f }, { Kind.Stab, 0.1f }, { Kind.Splat, 0.06f },
            { Kind.Collapse, 0.3f }, { Kind.Boom, 0.08f }, { Kind.Whoosh, 0.1f },
            { Kind.Melt, 0.25f }, { Kind.Squelch, 0.12f }, { Kind.Gush, 0.2f }, { Kind.Gurgle, 0.6f },
            { Kind.Sizzle, 0.15f }, { Kind.Hiss, 0.2f }, { Kind.Crunch, 0.1f }, { Kind.Pop, 0.06f },
            { Kind.DeathSplatter, 0.5f }, { Kind.Bleed, 0.8f }, { Kind.StabSquelch, 0.5f },
            { Kind.HeartLoop, 1.0f }, { Kind.BloodSplatter, 0.4f }, { Kind.FleshHit, 0.25f }
        };

        /// <summary>
        /// Candidate clips per kind; Play picks one uniformly at random on each call, and Clip and
        /// DebugClipName look only at element 0.
        /// </summary>
        private static readonly Dictionary<Kind, AudioClip[]> clips = new();
        /// <summary>
        /// Holds entries only for kinds whose recorded clips were taken in Use; kinds without an
        /// entry play at a base pitch of 1.
        /// </summary>
        private static readonly Dictionary<Kind, float> basePitch = new();
        /// <summary>
        /// Shared, unseeded generator used only at play time for clip choice and pitch spread,
        /// unlike the fixed seeds that make the synthesized clips the same on every run.
        /// </summary>
        private static readonly System.Random jitter = new();
        /// <summary>
        /// Harmony accessor that reads the non-public currentMasterVolume field straight from an
        /// AudioManager instance by name.
        /// </summary>
        private static readonly AccessTools.FieldRef<AudioManager, float> masterRef =
            AccessTools.FieldRefAccess<AudioManager, float>("currentMasterVolume");
        /// <summary>
        /// Null until EnsureReady runs; the sources are reused round-robin so overlapping sounds do
        /// not share one source.
        /// </summary>
        private static AudioSource[] pool;
        /// <summary>
        /// Counter that only ever grows; its remainder by the pool length selects the next source.
        /// </summary>
        private static int next;

        /// <summary>
        /// Sesi calar (tek seferlik). <paramref name="volume"/> ve <paramref name="pitch"/> o an oynandigi kadarla oranlanir
        /// ki bastirilan kanamanin patlamasi, bleed bittiginde DUYULABILSIN.
        /// Ayni tur sesi cok kisa aralikla arka arkaya baski yapiyor — AudioSource havuzundan calarken esasen her biri.
        /// </summary>
        public static void Play(Kind kind, float volume = 1f, float pitch = 1f)
        {
            // Any failure in setup or playback is logged at debug level and swallowed, so a sound
            // problem never interrupts the calling game code.
            try
            {
                if (!EnsureReady()) return;
                float now = Time.unscaledTime;
                // Example: Stab has a 0.1 s gap, so after a play at 2.00 s a request at 2.05 s
                // returns here and one at 2.11 s goes through. The time is stored before the clip
                // is chosen, so the gap applies even if a later step throws.
                if (lastPlayed.TryGetValue(kind, out float last) && now - last < minGap[kind]) return;
                lastPlayed[kind] = now;

                AudioClip[] set = clips[kind];
                // The source is taken round-robin without checking whether it is still playing, so
                // the thirteenth sound in quick succession cuts off the first.
                var source = pool[next++ % pool.Length];
                source.clip = set[jitter.Next(set.Length)];
                float baseP = basePitch.TryGetValue(kind, out float p) ? p : 1f;
                // The random term lies in ±0.04. Example: Splat with its recording has a base of
                // 1.1, so with pitch 1 and a draw of +0.02 the result is 1.1 × 1.02 = 1.122.
                source.pitch = baseP * pitch * (1f + ((float)jitter.NextDouble() - 0.5f) * 0.08f);
                // Example: Splat base 0.3 × volume 1 × GameVolume 0.5 (no AudioManager) gives
                // 0.15; a caller passing 5 for Heartbeat with GameVolume 0.4 would get 2.0,
                // clamped to 1.
                source.volume = Mathf.Clamp01(baseVolume[kind] * volume * GameVolume());
                source.Play();
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, at debug level.
                Plugin.Log.LogDebug("Kan sesi calinamadi: " + ex.Message);
            }
        }

        /// <summary>Test icin: kanallarin calan dosyanin/yerel yedegin adi (gercek orneek).</summary>
        internal static string DebugClipName(Kind kind)
        {
            // Builds the pool and clips if needed so the name reflects what Play would use; an
            // empty string means the kind has no usable first clip.
            EnsureReady();
            return clips.TryGetValue(kind, out var set) && set.Length > 0 && set[0] != null ? set[0].name : "";
        }

        /// <summary>Bu kanalda hazirlanan TEK klibi dondurur (algilama icin — sesi calmaz sadece).</summary>
        internal static AudioClip Clip(Kind kind)
        {
            try
            {
                // Gives the first clip of the set without touching the pool rotation or the gap
                // timing, so inspecting a clip never blocks a later Play.
                if (!EnsureReady()) return null;
                return clips.TryGetValue(kind, out var set) && set.Length > 0 ? set[0] : null;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Kan sesi bulunamadi: " + ex.Message);
                return null;
            }
        }

        /// <summary>Klipleri onceden hazirlar.</summary>
        public static void Warmup()
        {
            // Calling this early moves file reading and synthesis out of the first Play, where
            // they would delay the first sound.
            try { EnsureReady(); }
            catch (Exception ex) { Plugin.Log.LogDebug("Kan sesleri hazirlanamadi: " + ex.Message); }
        }

        /// <summary>Oyunun kendi sfx sesi ve ana ses duzeyi ile oranlama.</summary>
        internal static float GameVolume()
        {
            // Without an AudioManager, sounds play at half of their base volume rather than being
            // silenced.
            AudioManager am = AudioManager.Get();
            if (am == null) return 0.5f;
            float master = 1f;
            // If the field read fails, master stays 1 and only the SFX slider applies. Example:
            // sfxVolume 0.8 with master 0.5 gives 0.4.
            try { master = masterRef(am); } catch { /* alan adi degisirse tam ses */ }
            return am.sfxVolume * master;
        }

        /// <summary>
        /// Returns true whenever it completes; failures surface as exceptions, which Play, Clip and
        /// Warmup catch.
        /// </summary>
        private static bool EnsureReady()
        {
            // Unity's overloaded null check makes a destroyed AudioSource compare equal to null,
            // so if the host object was destroyed a fresh host and pool are built while the clip
            // table, already filled, is kept.
            if (pool != null && pool[0] != null) return true;
            var host = new GameObject("MitarelMod_BloodSounds");
            // Keeps the pool alive across scene loads so sounds started in one scene are not cut
            // when the next loads.
            UnityEngine.Object.DontDestroyOnLoad(host);
            pool = new AudioSource[12];
            for (int i = 0; i < pool.Length; i++)
            {
                var src = host.AddComponent<AudioSource>();
                src.playOnAwake = false;
                // A blend of 0 makes every source fully 2D, so volume does not depend on listener
                // position.
                src.spatialBlend = 0f;      // ikili oyunda ikisinin de ICI ayni ses
                pool[i] = src;
            }
            // Clips are built only once per process, even if the pool is rebuilt.
            if (clips.Count == 0)
            {
                // Each file is read once and then shared, whole or sliced, by several kinds; a
                // null here means that file's contribution is replaced by synthesis.
                AudioClip corpse = LoadWav("olum_kan_patlamasi.wav");
                AudioClip blood = LoadWav("kanama.wav");
                AudioClip stab = LoadWav("bicak_saplama.wav");
                AudioClip heart = LoadWav("kalp_atisi.wav");
                AudioClip spray = LoadWav("kan_sicramasi.wav");
                AudioClip flesh1 = LoadWav("et_darbe_1.wav");
                AudioClip flesh2 = LoadWav("et_darbe_2.wav");

                // Pitch farki olmayanlar: oyuncunun algisini bilerek degistirenler
                clips[Kind.Draw] = new[] { MakeDraw() };
                // These four kinds never use recordings and get no basePitch entry, so they play
                // at the caller's pitch with only the random spread.
                clips[Kind.Whoosh] = new[] { MakeWhoosh(9) };
                clips[Kind.Sizzle] = new[] { MakeSizzle(19), MakeSizzle(20) };
                clips[Kind.Hiss] = new[] { MakeHiss(21) };

                // Use prefers the recorded variants; here that is a 0.66 s piece of the heartbeat
                // file starting at 0.66 s, and the synthesized beat plays only if that slice comes
                // back null.
                Use(Kind.Heartbeat, 1f, new[] { MakeHeartbeat() }, Slice(heart, 0.66f, 0.66f, "kalp_tek"));
                Use(Kind.Stab, 1f, new[] { MakeStab(1), MakeStab(2), MakeStab(3) },
                    Slice(stab, 0.04f, 0.9f, "bicak_kisa"), flesh1);
                // The three synthesized splats differ by seed and by a pitch factor of 1, 1.3 or
                // 0.8, so repeated plays vary even without recordings.
                Use(Kind.Splat, 1.1f, new[] { MakeSplat(3, 1f), MakeSplat(4, 1.3f), MakeSplat(5, 0.8f) },
                    Slice(spray, 0.28f, 0.55f, "sicrama_kisa"), blood);
                // The death recording here is played at 0.72 of its speed through basePitch, while
                // DeathSplatter plays the same clip at its natural pitch.
                Use(Kind.Collapse, 0.72f, new[] { MakeCollapse(6) }, corpse);
                Use(Kind.Boom, 0.88f, new[] { MakeBoom(7), MakeBoom(8) }, corpse, Slice(spray, 0.28f, 1.1f, "sicrama_patlama"));
                Use(Kind.Melt, 0.8f, new[] { MakeMelt(10), MakeMelt(11) }, blood, Slice(spray, 0.5f, 0.9f, "sicrama_akis"));
                Use(Kind.Squelch, 1f, new[] { MakeSquelch(12), MakeSquelch(13), MakeSquelch(14) }, blood, flesh1, flesh2);
                Use(Kind.Gush, 0.95f, new[] { MakeGush(15), MakeGush(16) }, spray);
                Use(Kind.Gurgle, 0.68f, new[] { MakeGurgle(17), MakeGurgle(18) }, blood);
                Use(Kind.Crunch, 0.78f, new[] { MakeCrunch(22), MakeCrunch(23) }, flesh1, flesh2);
                // The Pop slices take the first 0.3 s of each file, and the 1.45 base pitch
                // shortens and brightens them further.
                Use(Kind.Pop, 1.45f, new[] { MakePop(24, 1f), MakePop(25, 1.25f), MakePop(26, 0.8f) },
                    Slice(flesh2, 0f, 0.3f, "et_kisa"), Slice(blood, 0f, 0.3f, "kanama_kisa"));

                // Gercek kayitlari oynatici, pitch'lese /totem ile kurdugum animasyonu bozuyor — DIMDIK calinacaklar
                clips[Kind.DeathSplatter] = new[] { corpse ?? MakeBoom(27) };
                clips[Kind.Bleed] = new[] { blood ?? MakeSquelch(28) };
                clips[Kind.StabSquelch] = new[] { stab ?? MakeStab(29) };
                clips[Kind.HeartLoop] = new[] { heart ?? MakeHeartbeat() };
                clips[Kind.BloodSplatter] = new[] { spray ?? MakeBoom(31) };
                // FleshHit keeps two entries, and each falls back on its own, so one missing file
                // still leaves a two-clip set.
                clips[Kind.FleshHit] = new[] { flesh1 ?? MakeSquelch(32), flesh2 ?? MakeSquelch(33) };
            }
            return true;
        }

        /// <summary>Tabanin pitch'i + dosya/yedek klipleri.</summary>
        private static void Use(Kind kind, float pitch, AudioClip[] fallback, params AudioClip[] recorded)
        {
            // A null entry in recorded stands for a file that was missing or could not be read, so
            // nulls are dropped before the choice is made.
            var list = new System.Collections.Generic.List<AudioClip>();
            foreach (var c in recorded) if (c != null) list.Add(c);
            // Example: if only the knife file exists, Stab's set is just its slice with base pitch
            // 1; if no recording survives, the synthesized set is used and no basePitch is stored,
            // so those clips play at 1.
            if (list.Count > 0) { clips[kind] = list.ToArray(); basePitch[kind] = pitch; }
            else clips[kind] = fallback;
        }

        /// <summary>
        /// Kaydin icinden `length` saniyelik bir parca keser; basina kisa, sonuna daha uzun yumusak gecis uygulanir.
        /// </summary>
        private static AudioClip Slice(AudioClip src, float start, float length, string name)
        {
            // A missing source propagates as null, which Use then drops.
            if (src == null) return null;
            try
            {
                // Channels are floored at 1 so the frame arithmetic below never multiplies by
                // zero.
                int freq = src.frequency, channels = Mathf.Max(1, src.channels);
                // Example: a 0.66 s start on a 44100 Hz clip gives frame 29106; a start past the
                // end is clamped to the last frame, leaving a one-frame slice.
                int offset = Mathf.Clamp(Mathf.RoundToInt(start * freq), 0, src.samples - 1);
                // The length is cut to the frames remaining after offset and is never below 1.
                // Example: 0.66 s asks for 29106 frames, but if only 20000 remain after the
                // offset, 20000 are taken.
                int samples = Mathf.Clamp(Mathf.RoundToInt(length * freq), 1, src.samples - offset);
                var part = new float[samples * channels];
                // GetData's offset is counted in frames, matching offset above, while part holds
                // interleaved samples for all channels.
                src.GetData(part, offset);
                // The fade-in is 4 ms (176 frames at 44100 Hz) and the fade-out 90 ms (3969
                // frames), capped at a quarter and a half of the slice so short slices still keep
                // some unfaded body.
                int fade = Mathf.Min(samples / 4, Mathf.RoundToInt(0.004f * freq)), fadeOut = Mathf.Min(samples / 2, Mathf.RoundToInt(0.090f * freq));
                for (int i = 0; i < samples; i++)
                {
                    float gain = 1f;
                    if (i < fade) gain = (float)i / Mathf.Max(1, fade);
                    // Example with a fade-out of 3969: the last frame gets gain 1/3969, and frames
                    // before samples − 3969 keep full gain; the product with the fade-in makes the
                    // two ramps multiply where they overlap.
                    if (i > samples - fadeOut) gain *= (float)(samples - i) / Mathf.Max(1, fadeOut);
                    for (int c = 0; c < channels; c++) part[i * channels + c] *= gain;
                }
                // The slice keeps the source's rate and channel count; Play's pitch is applied on
                // top of that rate.
                var clip = AudioClip.Create("Mitarel_" + name, samples, channels, freq, false);
                clip.SetData(part, 0);
                return clip;
            }
            catch (Exception ex) { Plugin.Log.LogDebug("Ses parcasi kesilemedi: " + ex.Message); return null; }
        }

        /// <summary>
        /// 16-bit PCM WAV kaydi ses parcasina — kanallar ortalanir, bellegde toplam orneek dizisi olusur.
        /// Bulunamiyor / desteklenmeyen bicim / okunamiyor olursa null: yerel sentez devrede.
        /// </summary>
        private static AudioClip LoadWav(string fileName)
        {
            try
            {
                // Files are looked up in a sounds folder beside the plugin; a missing file is
                // logged as a warning and returns null, which selects synthesis.
                string path = Path.Combine(Plugin.PluginDir, "sounds", fileName);
                if (!File.Exists(path)) { Plugin.Log.LogWarning("Ses dosyasi yok (yedek ses calinacak): " + path); return null; }
                byte[] b = File.ReadAllBytes(path);
                // Rejects anything shorter than the 44-byte canonical header or without the RIFF
                // and WAVE tags.
                if (b.Length < 44 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE") return null;

                // Defaults cover a file whose data chunk comes before, or without, an fmt chunk:
                // mono, 44100 Hz, 16-bit.
                int channels = 1, freq = SampleRate, bits = 16, pos = 12;
                while (pos + 8 <= b.Length)
                {
                    string id = Encoding.ASCII.GetString(b, pos, 4);
                    int size = BitConverter.ToInt32(b, pos + 4), body = pos + 8;
                    // Reads channel count at offset 2, sample rate at 4 and bits per sample at 14
                    // of the fmt body; other fmt fields, including the encoding tag, are not
                    // checked.
                    if (id == "fmt ") { channels = BitConverter.ToInt16(b, body + 2); freq = BitConverter.ToInt32(b, body + 4); bits = BitConverter.ToInt16(b, body + 14); }
                    else if (id == "data")
                    {
                        if (bits != 16) return null;                                   // dusuk/yuksek yogunlukta nadir: yedege dus
                        // A size running past the end of the file is cut to the bytes present.
                        // Example: 88200 bytes of stereo data gives 88200 / 4 = 22050 frames.
                        int count = Mathf.Min(size, b.Length - body) / (2 * channels);
                        var data = new float[count];
                        for (int i = 0; i < count; i++)
                        {
                            float mix = 0f;
                            // Each 16-bit sample divided by 32768 lands in −1..just under 1, and
                            // the channels are averaged into one mono value. Example: a frame of
                            // 16384 and −16384 gives (0.5 − 0.5) / 2 = 0.
                            for (int c = 0; c < channels; c++) mix += BitConverter.ToInt16(b, body + (i * channels + c) * 2) / 32768f;
                            data[i] = mix / channels;
                        }
                        // The clip is always mono at the file's own rate, whatever its channel
                        // count was.
                        var clip = AudioClip.Create("Mitarel_" + fileName, count, 1, freq, false);
                        clip.SetData(data, 0);
                        clip.hideFlags = HideFlags.DontUnloadUnusedAsset;               // sahnede dusmeyin yok olmasin
                        return clip;
                    }
                    // RIFF pads odd-sized chunks with one byte, so size & 1 adds 1 for odd sizes
                    // to land on the next chunk header.
                    pos = body + size + (size & 1);                                        // chunk'lar cift hizalanir
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Ses dosyasi okunamadi: " + fileName + " (" + ex.Message + ")"); }
            // Reached when no data chunk is found, or after a read error has been logged; in both
            // cases the kind falls back to synthesis.
            return null;
        }

        /// <summary>
        /// Scales the buffer in place so its largest absolute sample becomes 0.9, then wraps it as
        /// a mono 44100 Hz clip that survives unused-asset unloading. Example: a peak of 2.5 maps
        /// 2.5 to 0.9 and 1.0 to 0.36; the 0.0001 floor keeps an all-silent buffer from dividing by
        /// zero.
        /// </summary>
        private static AudioClip ToClip(string name, float[] data)
        {
            // Kirpilmadan, hoparloru patlatmayacak sekilde normalize et
            float peak = 0.0001f;
            foreach (var s in data) peak = Mathf.Max(peak, Mathf.Abs(s));
            for (int i = 0; i < data.Length; i++) data[i] = data[i] / peak * 0.9f;

            var clip = AudioClip.Create(name, data.Length, 1, SampleRate, false);
            clip.SetData(data, 0);
            clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return clip;
        }

        /// <summary>
        /// Rounds up so the requested duration is fully covered; 0.5 s gives 22050 samples.
        /// </summary>
        private static float[] Buffer(float seconds) => new float[Mathf.CeilToInt(seconds * SampleRate)];

        /// <summary>
        /// Uniform white noise in [−1, 1) from the given generator, so a fixed seed gives the same
        /// noise every run.
        /// </summary>
        private static float Noise(System.Random rng) => (float)rng.NextDouble() * 2f - 1f;

        // -------- sentez --------

        /// <summary>Bicak kinda surtunurken cikan metalik uzun ses.</summary>
        private static AudioClip MakeDraw()
        {
            // Four inharmonic partials, each decaying faster and weighted less than the one
            // before, glide up 18% over the first 0.3 s for a metallic scrape.
            var data = Buffer(0.55f);
            float[] partials = { 2400f, 3710f, 5230f, 7100f };
            var rng = new System.Random(11);
            float prev = 0f;
            for (int i = 0; i < data.Length; i++)
            {
                float t = i / (float)SampleRate;
                float rise = 1f + 0.18f * Mathf.Clamp01(t / 0.30f);
                float metal = 0f;
                for (int p = 0; p < partials.Length; p++)
                    metal += Mathf.Sin(2f * Mathf.PI * partials[p] * rise * t + p) * Mathf.Exp(-t * (4f + p * 2f)) / (1f + p * 0.5f);
                float white = Noise(rng);
                // A first difference of white noise is a simple high-pass, giving a bright hiss;
                // prev carries the previous sample between iterations.
                float hp = white - prev;
                prev = white;
                // The half-sine over 0.3 s rises and falls back to zero, so after 0.3 s only the
                // decaying partials remain; the 20 ms ramp below removes the onset click.
                float ring = hp * Mathf.Sin(Mathf.PI * Mathf.Clamp01(t / 0.30f)) * 0.35f;
                data[i] = (metal * 0.5f + ring) * Mathf.Clamp01(t / 0.02f);
            }
            return ToClip("MitarelStabDraw", data);
        }

        /// <summary>Kalbin atimi: bassli, kisa.</summary>
        private static AudioClip MakeHeartbeat()
        {
            var rng = new System.Random(31);
            var data = Buffer(0.62f);
            var lp = new BandPass();
            for (int i = 0; i < data.Length; i++)
            {
                float t = i / (float)SampleRate;
                // Two thumps, at 0 s and 0.19 s, the second higher and slightly quieter, form the
                // two-part beat.
                float thump = Thump(t, 0f, 46f, 1f) + Thump(t, 0.19f, 58f, 0.85f);
                // The noise rumble has one envelope from t = 0 and a second that the final factor
                // switches on only after 0.19 s, so each thump gets its own burst.
                float rumble = lp.Process(Noise(rng), 180f, 1.2f) * (Mathf.Exp(-t * 9f) * 0.6f + Mathf.Exp(-Mathf.Max(0f, t - 0.19f) * 9f) * 0.5f * (t > 0.19f ? 1f : 0f));
                data[i] = thump + rumble * 0.7f;
            }
            return ToClip("MitarelStabHeart", data);
        }

        /// <summary>Tokmagi atar gibi ses.</summary>
        private static float Thump(float t, float start, float freq, float amp)
        {
            // Returns silence before start, so several thumps can be summed at different start
            // times on one timeline.
            float lt = t - start;
            if (lt < 0f) return 0f;
            // Pitch starts at 1.9 × freq and decays toward freq with a 45/s rate. Example: freq 46
            // starts at 87.4 Hz and is near 46 Hz after about 0.1 s.
            float pitch = freq * (1f + 0.9f * Mathf.Exp(-lt * 45f));
            float body = Mathf.Sin(2f * Mathf.PI * pitch * lt) * Mathf.Exp(-lt * 13f);
            float sub = Mathf.Sin(2f * Mathf.PI * pitch * 0.5f * lt) * Mathf.Exp(-lt * 9f) * 0.6f;
            // A sub tone at half the pitch is added, and a 3 ms ramp removes the onset click.
            return (body + sub) * Mathf.Clamp01(lt / 0.003f) * amp;
        }

        /// <summary>
        /// Et dondurulmus karin icine bicak saplanirken cikan ses: once sert, sonra uzuyor, altinda islak agiz.
        /// </summary>
        private static AudioClip MakeStab(int seed)
        {
            // The seed sets all random choices, so Stab variants 1 to 3 and the fallback with seed
            // 29 are different but repeatable.
            var rng = new System.Random(seed);
            var data = Buffer(0.85f);
            var metal = new BandPass();
            var wet = new BandPass();
            var body = new BandPass();
            for (int i = 0; i < data.Length; i++)
            {
                float t = i / (float)SampleRate;
                float white = Noise(rng);
                // Gercek degme: onceki YUKSEK frekans (keskin, metalik cizilme) — uzerinde uzun robotik bir sesin
                // bosaltildigi saniye boyunca DUZ kaliyordu; artik armoni surukluyor, sabit deger tum olayda kalmiyor
                float metalBase = Mathf.Lerp(900f, 140f, Mathf.Clamp01(t / 0.18f));
                // The band centre glides from 900 to 140 Hz over 0.18 s and is modulated ±25% at
                // 23 Hz; the narrow Q of 6 makes the noise tonal.
                float metalFreq = metalBase * (1f + 0.25f * Mathf.Sin(2f * Mathf.PI * 23f * t));
                float scrape = metal.Process(white, metalFreq, 6f) * Mathf.Exp(-t * 7f) * 3f;
                // Yapilan is: yuzeyde birikmis jele ilk birkac santimde "cercevee" icine oturuyor — islak atis
                bool splash = rng.NextDouble() < 0.08f * Mathf.Exp(-t * 14f);
                float slurp = splash ? Noise(rng) * 4f : 0f;
                float splashFilt = wet.Process(slurp + white * 0.15f * Mathf.Exp(-t * 20f), 2400f, 2.5f);
                // Yuzeye degince yaka:  ilk bir kere hafif 'ding', ya da degdigi kadar CIRIL AGIZ:
                // dusuk frekansli yanip sonen harmonik birakiliyor — yere dolmus kanin icinde bir sesin cirlmesine benzer
                // Yaka degdigi anda bir kere keskin isirma — animasyonun tam barinagina denk
                float ring = Mathf.Sin(2f * Mathf.PI * (75f - 40f * Mathf.Clamp01(t / 0.30f)) * t) * Mathf.Exp(-t * 6f);
                // Yuzeyden kurtulup biraz daha icine inerken: gurgle/emilme
                float under = t > 0.12f ? body.Process(white, 420f, 0.9f) * Mathf.Exp(-(t - 0.12f) * 4f) * (0.6f + 0.4f * Mathf.Sin(18f * Mathf.PI * t)) * 1.4f : 0f;
                // The wet body starts at 0.12 s, with a 9 Hz tremolo from sin(18πt); its filter
                // receives input only from then on, so its state starts clean. A 2 ms ramp removes
                // the onset click.
                data[i] = (scrape + splashFilt * 0.8f + ring * 1.1f + under) * Mathf.Clamp01(t / 0.002f);
            }
            return ToClip("MitarelStabStab" + seed, data);
        }

        /// <summary>Sallanirken çıkan islak ses.</summary>
        private static AudioClip MakeSquelch(int seed)
        {
            var rng = new System.Random(seed);
            var data = Buffer(0.32f);
            var wet = new BandPass();
            var body = new BandPass();
            // The base band centre is drawn once per seed between 260 and 460 Hz, so each seed
            // gives a differently pitched variant.
            float freq = 260f + (float)rng.NextDouble() * 200f;
            for (int i = 0; i < data.Length; i++)
            {
                float t = i / (float)SampleRate;
                float white = Noise(rng);
                float env = Mathf.Sin(Mathf.PI * Mathf.Clamp01(t / 0.30f));
                float wobble = freq * (1f + 0.6f * Mathf.Sin(2f * Mathf.PI * 13f * t + seed));
                // The centre also falls linearly to 60% of its value by the end of the 0.32 s
                // buffer.
                wobble *= 1f - 0.4f * (t / 0.32f);
                float w = wet.Process(white, wobble, 8f) * 3.5f;
                float sz = rng.NextDouble() < 0.012f ? Noise(rng) * 2f : 0f;
                float s = body.Process(sz, 1500f, 3f);
                // The half-sine envelope reaches zero at 0.30 s, so the last 20 ms of the buffer
                // stay silent.
                data[i] = (w + s) * env;
            }
            return ToClip("MitarelStabSquelch" + seed, data);
        }

        /// <summary>Kalp atisinin artik beklenmedigi ani rahatlamada kanin gitmesi.</summary>
        private static AudioClip MakeGush(int seed)
        {
            var rng = new System.Random(seed);
            var data = Buffer(0.9f);
            var lp = new BandPass();
            for (int i = 0; i < data.Length; i++)
            {
                float t = i / (float)SampleRate;
                // A raised sine squared gives pulses at 6.5 Hz (13π rad/s); the same value also
                // widens the filter from 600 to 900 Hz on each pulse.
                float env = Mathf.Pow(0.5f + 0.5f * Mathf.Sin(13f * Mathf.PI * t - 1.5f), 2f);
                float s = lp.Process(Noise(rng), 600f + 300f * env, 1.4f) * env * Mathf.Exp(-t * 2.6f);
                float splat = rng.NextDouble() < 0.004f ? 1f : 0f;
                // About 0.4% of samples carry a unit click that fades at 3/s, adding sparse drips
                // over the pulsing noise.
                data[i] = s * 2.2f + splat * Mathf.Exp(-t * 3f);
            }
            return ToClip("MitarelStabGush" + seed, data);
        }

        /// <summary>Yaka zemine degerken kisa islak patlama.</summary>
        private static AudioClip MakeSplat(int seed, float pitch)
        {
            var rng = new System.Random(seed);
            var data = Buffer(0.12f);
            float lpOut = 0f;
            float phase = 0f;
            for (int i = 0; i < data.Length; i++)
            {
                float t = i / (float)SampleRate;
                float white = Noise(rng);
                // One-pole low-pass with coefficient 0.2 that softens the noise.
                lpOut += (white - lpOut) * 0.2f;
                float f = Mathf.Lerp(420f, 160f, Mathf.Clamp01(t / 0.08f)) * pitch;
                // The phase is accumulated rather than computed from t, so the 420→160 Hz glide
                // (times pitch) has no jumps.
                phase += 2f * Mathf.PI * f / SampleRate;
                data[i] = (Mathf.Sin(phase) * 0.7f + lpOut * 0.5f)
                    * Mathf.Exp(-t * 35f) * Mathf.Clamp01(t / 0.003f);
            }
            return ToClip("MitarelStabSplat" + seed, data);
        }

        /// <summary>Patlama: dusuk fiske bir tos, beharlara gitirip atan kalp atisi.</summary>
        private static AudioClip MakeBoom(int seed)
        {
            var rng = new System.Random(seed);
            var data = Buffer(1.1f);
            float phase = 0f;
            float lpOut = 0f;
            for (int i = 0; i < data.Length; i++)
            {
                float t = i / (float)SampleRate;
                // A sine sweeping from 90 to 32 Hz over 0.6 s, decaying at 3.5/s, carries the low
                // body.
                float thumpFreq = Mathf.Lerp(90f, 32f, Mathf.Clamp01(t / 0.6f));
                phase += 2f * Mathf.PI * thumpFreq / SampleRate;
                float thump = Mathf.Sin(phase) * 1.1f * Mathf.Exp(-t * 3.5f);
                float white = Noise(rng);
                // The low-pass coefficient falls from 0.6 to 0.04 over 0.4 s, so the noise darkens
                // as it decays.
                lpOut += (white - lpOut) * Mathf.Lerp(0.6f, 0.04f, Mathf.Clamp01(t / 0.4f));
                float rumble = lpOut * 1.3f * Mathf.Exp(-t * 6f);
                data[i] = (thump + rumble) * Mathf.Clamp01(t / 0.003f);
            }
            return ToClip("MitarelStabBoom" + seed, data);
        }

        /// <summary>Bicagi hizlica kaldirirken ses gecisi.</summary>
        private static AudioClip MakeWhoosh(int seed)
        {
            var rng = new System.Random(seed);
            var data = Buffer(0.30f);
            float lp1 = 0f, lp2 = 0f;
            for (int i = 0; i < data.Length; i++)
            {
                float t = i / (float)SampleRate;
                float white = Noise(rng);
                // The coefficient rises from 0.05 to 0.35 across the clip, so the sound brightens.
                float cut = Mathf.Lerp(0.05f, 0.35f, t / 0.30f);
                lp1 += (white - lp1) * cut;
                lp2 += (lp1 - lp2) * cut * 0.5f;
                // Subtracting the slower second filter from the first leaves a band of the noise,
                // and the half-sine envelope over 0.3 s sweeps it in and out.
                data[i] = (lp1 - lp2) * Mathf.Sin(Mathf.PI * Mathf.Clamp01(t / 0.30f));
            }
            return ToClip("MitarelStabWhoosh" + seed, data);
        }

        /// <summary>Erime/cisirma: peesinden gelen asaidi hissettirmek icin.</summary>
        private static AudioClip MakeMelt(int seed)
        {
            var rng = new System.Random(seed);
            var data = Buffer(0.6f);
            // Nine 70 ms blips at random starts up to 0.5 s end by 0.57 s, inside the 0.6 s
            // buffer; overlapping blips are summed, and ToClip rescales the total.
            for (int k = 0; k < 9; k++)
            {
                float start = (float)rng.NextDouble() * 0.5f;
                float freq = 180f + (float)rng.NextDouble() * 220f;
                int offset = Mathf.FloorToInt(start * SampleRate);
                int len = Mathf.FloorToInt(0.07f * SampleRate);
                float phase = 0f;
                for (int i = 0; i < len && offset + i < data.Length; i++)
                {
                    float t = i / (float)SampleRate;
                    // The frequency rises with time inside each blip, up to 1.42 × its base by the
                    // end of 70 ms, giving the upward bubble chirp.
                    phase += 2f * Mathf.PI * freq * (1f + t * 6f) / SampleRate;
                    data[offset + i] += Mathf.Sin(phase) * Mathf.Exp(-t * 40f) * Mathf.Clamp01(t / 0.004f);
                }
            }
            return ToClip("MitarelStabMelt" + seed, data);
        }

        /// <summary>Boguk kurtulusu: karnin icinde yukari cikip su dolmus gibi sarsilan ses.</summary>
        private static AudioClip MakeGurgle(int seed)
        {
            var rng = new System.Random(seed);
            var data = Buffer(1.2f);
            var lp = new BandPass();
            float phase = 0f;
            for (int i = 0; i < data.Length; i++)
            {
                float t = i / (float)SampleRate;
                // Base of 95 Hz with ±8% vibrato at 5.5 Hz, falling 25% across the 1.2 s clip.
                float freq = 95f * (1f + 0.08f * Mathf.Sin(2f * Mathf.PI * 5.5f * t)) * (1f - 0.25f * t / 1.2f);
                phase += 2f * Mathf.PI * freq / SampleRate;
                // The wrapped phase is turned into a sawtooth in −1..1, whose harmonics give the
                // band-pass something to shape.
                float wave = Mathf.Repeat(phase / (2f * Mathf.PI), 1f) * 2f - 1f;
                // The filter centre swings between 300 and 540 Hz at 3 Hz.
                float body = lp.Process(wave + Noise(rng) * 0.3f, 420f + 120f * Mathf.Sin(6f * Mathf.PI * t), 3f);
                data[i] = body * Mathf.Sin(Mathf.PI * Mathf.Clamp01(t / 1.2f)) * 1.5f;
            }
            // Ustunden yukselen balonlar
            for (int k = 0; k < 22; k++)
            {
                float start = (float)rng.NextDouble() * 1.1f;
                float freq = 140f + (float)rng.NextDouble() * 260f;
                int offset = Mathf.FloorToInt(start * SampleRate);
                int len = Mathf.FloorToInt(0.06f * SampleRate);
                float ph = 0f;
                for (int i = 0; i < len && offset + i < data.Length; i++)
                {
                    float lt = i / (float)SampleRate;
                    ph += 2f * Mathf.PI * freq * (1f + lt * 9f) / SampleRate;
                    data[offset + i] += Mathf.Sin(ph) * Mathf.Exp(-lt * 45f) * Mathf.Clamp01(lt / 0.003f) * 0.9f;
                }
            }
            return ToClip("MitarelStabGurgle" + seed, data);
        }

        /// <summary>Kostebek yapistirici isidiginda ciktigi cizirti.</summary>
        private static AudioClip MakeSizzle(int seed)
        {
            var rng = new System.Random(seed);
            var data = Buffer(0.45f);
            var hp = new BandPass();
            var extra = new BandPass();
            for (int i = 0; i < data.Length; i++)
            {
                float t = i / (float)SampleRate;
                float white = Noise(rng);
                float env = Mathf.Sin(Mathf.PI * Mathf.Clamp01(t / 0.45f));
                // High band noise at 5200 Hz with a wide Q of 0.8 forms the steady fizz.
                float fizz = hp.Process(white, 5200f, 0.8f) * 0.6f;
                // Random impulses on about 2% of samples, filtered at 2800 Hz, add crackle; the
                // half-sine over 0.45 s fades the whole sound in and out.
                float crackle = extra.Process(rng.NextDouble() < 0.02f ? Noise(rng) * 3f : 0f, 2800f, 2f);
                data[i] = (fizz + crackle) * env;
            }
            return ToClip("MitarelStabSizzle" + seed, data);
        }

        /// <summary>Ates uzerindeki cisirti tonu.</summary>
        private static AudioClip MakeHiss(int seed)
        {
            var rng = new System.Random(seed);
            var data = Buffer(0.8f);
            var lp = new BandPass();
            for (int i = 0; i < data.Length; i++)
            {
                float t = i / (float)SampleRate;
                // A 40 ms attack followed by a 3/s decay.
                float env = Mathf.Clamp01(t / 0.04f) * Mathf.Exp(-t * 3f);
                // The band centre falls by 1200 Hz per second, from 3200 to 2240 Hz at the end of
                // the 0.8 s clip.
                data[i] = lp.Process(Noise(rng), 3200f - 1200f * t, 0.7f) * env;
            }
            return ToClip("MitarelStabHiss" + seed, data);
        }

        /// <summary>Su Emici gibi kuru ve net bir seker kirma.</summary>
        private static AudioClip MakeCrunch(int seed)
        {
            var rng = new System.Random(seed);
            var data = Buffer(0.35f);
            var lp = new BandPass();
            for (int i = 0; i < data.Length; i++)
            {
                float t = i / (float)SampleRate;
                // The snap probability per sample starts at 12% and decays at 10/s, so the cracks
                // thin out quickly.
                float density = 0.12f * Mathf.Exp(-t * 10f);
                float snap = rng.NextDouble() < density ? Noise(rng) * 5f : 0f;
                float body = lp.Process(snap + Noise(rng) * 0.2f * Mathf.Exp(-t * 25f), 1700f, 1.8f);
                // A 120 Hz tone decaying at 28/s gives the low knock under the cracks.
                float thud = Mathf.Sin(2f * Mathf.PI * 120f * t) * Mathf.Exp(-t * 28f);
                data[i] = body + thud * 0.9f;
            }
            return ToClip("MitarelStabCrunch" + seed, data);
        }

        /// <summary>Kisa kontrollu patlama.</summary>
        private static AudioClip MakePop(int seed, float pitch)
        {
            var rng = new System.Random(seed);
            var data = Buffer(0.18f);
            float phase = 0f;
            for (int i = 0; i < data.Length; i++)
            {
                float t = i / (float)SampleRate;
                // The sweep runs from 700 to 180 Hz over 0.1 s and is scaled by pitch, which is 1,
                // 1.25 or 0.8 for the three Pop variants.
                float f = Mathf.Lerp(700f, 180f, Mathf.Clamp01(t / 0.10f)) * pitch;
                phase += 2f * Mathf.PI * f / SampleRate;
                // The noise burst decays at 60/s, much faster than the 22/s tone, so it only marks
                // the attack; a 2 ms ramp removes the click.
                data[i] = (Mathf.Sin(phase) + Noise(rng) * 0.4f * Mathf.Exp(-t * 60f))
                    * Mathf.Exp(-t * 22f) * Mathf.Clamp01(t / 0.002f);
            }
            return ToClip("MitarelStabPop" + seed, data);
        }

        /// <summary>Don: bir kerelik agir yere yigilma.</summary>
        private static AudioClip MakeCollapse(int seed)
        {
            var rng = new System.Random(seed);
            var data = Buffer(1.5f);
            float phase = 0f;
            float lp = 0f;
            var rumble = new BandPass();
            for (int i = 0; i < data.Length; i++)
            {
                float t = i / (float)SampleRate;
                // A sawtooth sliding from 170 to 60 Hz over 1 s is mixed 60/40 with noise and
                // smoothed by a one-pole low-pass with coefficient 0.08.
                float thumpFreq = Mathf.Lerp(170f, 60f, Mathf.Clamp01(t / 1.0f));
                phase += 2f * Mathf.PI * thumpFreq / SampleRate;
                float pulse = Mathf.Repeat(phase / (2f * Mathf.PI), 1f) * 2f - 1f;
                float white = Noise(rng);
                lp += (pulse * 0.6f + white * 0.4f - lp) * 0.08f;
                float env = Mathf.Sin(Mathf.PI * Mathf.Clamp01(t / 1.05f));
                float thud = lp * env * 1.4f;
                // After 1.05 s, when the half-sine envelope has closed, band-passed noise at 900
                // Hz decaying at 5/s takes over as the slide.
                float slide = t > 1.05f ? rumble.Process(white, 900f, 0.8f) * Mathf.Exp(-(t - 1.05f) * 5f) * 0.8f : 0f;
                // A heavy 44 Hz thump at 1.0 s, amplitude 1.3, marks the impact just before the
                // envelope closes.
                float impact = Thump(t, 1.0f, 44f, 1.3f);
                data[i] = thud + impact + slide;
            }
            return ToClip("MitarelStabCollapse" + seed, data);
        }

        /// <summary>Ikinci derece bant geciren filtre: belli araliktaki frekanslar kalir.</summary>
        private sealed class BandPass
        {
            /// <summary>
            /// The filter's only state; one instance must serve a single signal stream, which is
            /// why each generator creates a separate BandPass per voice.
            /// </summary>
            private float z1, z2;

            /// <summary>
            /// A biquad band-pass with 0 dB peak gain in transposed direct form II. Coefficients
            /// are recomputed on every sample so freq can change from sample to sample without
            /// resetting the state.
            /// </summary>
            public float Process(float x, float freq, float q)
            {
                // Centre frequencies are clamped to 20..19845 Hz, 0.45 of the sample rate, which
                // keeps w below π.
                float w = 2f * Mathf.PI * Mathf.Clamp(freq, 20f, SampleRate * 0.45f) / SampleRate;
                float alpha = Mathf.Sin(w) / (2f * q);
                float cosw = Mathf.Cos(w);
                float a0 = 1f + alpha;
                float b0 = alpha / a0, b1 = -alpha / a0, a1 = -2f * cosw / a0, a2 = (1f - alpha) / a0;
                // The middle feed-forward coefficient of this band-pass is zero, so z1 gets no x
                // term, and b1 here holds the −alpha term applied to the input two samples back.
                float y = b0 * x + z1;
                z1 = -a1 * y + z2;
                z2 = b1 * x - a2 * y;
                return y;
            }
        }
    }
}
