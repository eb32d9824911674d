/*
 * Builds every sound effect in code at Init as a mono 44.1 kHz AudioClip. Damped sine modes, a
 * noise click, a falling-pitch body and a filtered-noise slide are mixed into float buffers, and
 * Clip then limits and fades each buffer. Init must run before any play method. Until then Play
 * returns early because the source or clip is null. Every play call goes through Play, which
 * checks the stored Enabled setting and the runtime Muted flag and scales the level by the stored
 * Volume.
 */
using UnityEngine;

namespace Okey17.UI
{
    /// <summary>
    /// Hepsi koddan üretiliyor; ses dosyası yok. Taş çarpması birkaç sönümlü mod,
    /// kısa bir tıkırtı ve alçak bir gövde sesiyle sentezleniyor.
    /// </summary>
    public static class Sfx
    {
        /// <summary>
        /// Used both for seconds-to-samples conversion and as the clip frequency. For example,
        /// Sec(0.09f) gives 3969 samples.
        /// </summary>
        const int Rate = 44100;

        static AudioSource source;
        static AudioClip[] clacks;
        static AudioClip[] softs;
        static AudioClip tick, turn, open, win, error, place;
        /// <summary>
        /// The unscaled time of the last Clack that played, used to drop repeats closer than 50 ms.
        /// </summary>
        static float lastClack;

        /// <summary>
        /// Runtime-only switch that is not written to PlayerPrefs, unlike Enabled.
        /// </summary>
        public static bool Muted;

        public static bool Enabled
        {
            // A missing key reads as 1, so sound is on by default.
            get => PlayerPrefs.GetInt("sound", 1) == 1;
            set
            {
                PlayerPrefs.SetInt("sound", value ? 1 : 0);
                PlayerPrefs.Save();
            }
        }

        public static float Volume
        {
            // Defaults to 0.6 when unset. The value is stored as given, with no clamping here.
            get => PlayerPrefs.GetFloat("volume", 0.6f);
            set
            {
                PlayerPrefs.SetFloat("volume", value);
                PlayerPrefs.Save();
            }
        }

        public static void Init(GameObject host)
        {
            source = host.AddComponent<AudioSource>();
            source.playOnAwake = false;
            // A listener is added to the host only when the scene has none.
            if (Object.FindAnyObjectByType<AudioListener>() == null) host.AddComponent<AudioListener>();

            // A fixed seed makes the synthesized clips the same on every launch. Every helper
            // draws from this one stream, so the call order below decides each clip's exact noise
            // and detuning.
            var rnd = new System.Random(17);

            clacks = new AudioClip[4];
            for (int i = 0; i < clacks.Length; i++)
            {
                var buf = Buffer(0.09f);
                // Each clack variant is tuned 4.5% higher than the last: pitch 1, 1.045, 1.09 and
                // 1.135.
                Knock(buf, 0, 1f, 1f + i * 0.045f, 0.5f, rnd);
                clacks[i] = Clip("clack" + i, buf);
            }

            softs = new AudioClip[3];
            for (int i = 0; i < softs.Length; i++)
            {
                var buf = Buffer(0.08f);
                Slide(buf, 0, 0.035f, 0.18f, rnd);
                // The knock starts 0.028 s (1235 samples) in, near the end of the 0.035 s slide,
                // so the slide leads into the hit.
                Knock(buf, Sec(0.028f), 0.45f, 0.82f + i * 0.05f, 0.3f, rnd);
                softs[i] = Clip("soft" + i, buf);
            }

            var placeBuf = Buffer(0.12f);
            Knock(placeBuf, 0, 1f, 0.88f, 1f, rnd);
            place = Clip("place", placeBuf);

            var tickBuf = Buffer(0.04f);
            Knock(tickBuf, 0, 0.35f, 1.25f, 0f, rnd);
            tick = Clip("tick", tickBuf);

            var turnBuf = Buffer(0.26f);
            Knock(turnBuf, 0, 0.8f, 0.95f, 0.8f, rnd);
            Knock(turnBuf, Sec(0.11f), 0.65f, 0.97f, 0.8f, rnd);
            turn = Clip("turn", turnBuf);

            var openBuf = Buffer(0.32f);
            // Four hits about 55 ms apart, each with up to 12 ms of extra delay and up to 12%
            // higher pitch.
            for (int i = 0; i < 4; i++)
                Knock(openBuf, Sec(0.055f * i + (float)rnd.NextDouble() * 0.012f), 0.75f,
                    0.95f + (float)rnd.NextDouble() * 0.12f, 0.6f, rnd);
            open = Clip("open", openBuf);

            // Kazanınca masaya dökülen taşlar: giderek seyrekleşen ve hafifleyen vuruşlar.
            var winBuf = Buffer(0.9f);
            float at = 0f;
            for (int i = 0; i < 16; i++)
            {
                // The base gain falls linearly from 0.9 at the first hit to 0.35 at the sixteenth.
                // It is then multiplied by a random 0.7 to 1.0.
                float gain = Mathf.Lerp(0.9f, 0.35f, i / 15f) * (0.7f + (float)rnd.NextDouble() * 0.3f);
                Knock(winBuf, Sec(at), gain, 0.9f + (float)rnd.NextDouble() * 0.25f, 0.4f, rnd);
                // The gap grows by 2.5 ms per hit, so hits thin out. A hit that starts at or past
                // the buffer end writes nothing, because each helper limits its length to the
                // remaining samples.
                at += 0.025f + (float)rnd.NextDouble() * 0.03f + i * 0.0025f;
            }
            win = Clip("win", winBuf);

            var errorBuf = Buffer(0.14f);
            // Two low thuds at 150 and 330 Hz with no click, which gives a dull sound unlike the
            // tile hits.
            Thud(errorBuf, 0, 0.8f, 150f, 0.035f);
            Thud(errorBuf, 0, 0.35f, 330f, 0.02f);
            error = Clip("error", errorBuf);
        }

        public static void Clack()
        {
            // Clack calls closer than 0.05 s of unscaled time are ignored. Tap and the other
            // effects have no such limit.
            if (Time.unscaledTime - lastClack < 0.05f) return;
            lastClack = Time.unscaledTime;
            // The integer Random.Range excludes its upper bound, so the index is 0 to 3. Pitch
            // varies between 0.95 and 1.06.
            Play(clacks[Random.Range(0, clacks.Length)], 0.55f, Random.Range(0.95f, 1.06f));
        }

        /// <summary>
        /// The null check lets Soft be called before Init. Play then receives null and returns.
        /// </summary>
        public static void Soft() =>
            Play(softs == null ? null : softs[Random.Range(0, softs.Length)], 0.6f, Random.Range(0.96f, 1.05f));

        public static void Place() => Play(place, 0.7f, Random.Range(0.96f, 1.04f));

        public static void Tap() => Play(clacks == null ? null : clacks[0], 0.5f, 1f);

        public static void Tick() => Play(tick, 0.5f, 1f);

        public static void Turn() => Play(turn, 0.75f, 1f);

        public static void Open() => Play(open, 0.7f, 1f);

        public static void Win() => Play(win, 0.8f, 1f);

        public static void Error() => Play(error, 0.7f, 1f);

        static void Play(AudioClip clip, float volume, float pitch = 1f)
        {
            // Nothing plays before Init, for a null clip, when the stored setting is off, or while
            // Muted is set.
            if (source == null || clip == null || !Enabled || Muted) return;
            // Pitch is set on the one shared source before each one-shot, so every call applies
            // its own pitch.
            source.pitch = pitch;
            // The output level is the effect volume times the stored Volume. For example, Clack at
            // the default gives 0.55 × 0.6 = 0.33.
            source.PlayOneShot(clip, volume * Volume);
        }

        static int Sec(float s) => Mathf.RoundToInt(s * Rate);

        static float[] Buffer(float seconds) => new float[Sec(seconds)];

        /// <summary>Tek taş vuruşu: dört sönümlü mod, kısa bir gürültü tıkırtısı ve isteğe bağlı gövde sesi.</summary>
        static void Knock(float[] buf, int start, float gain, float pitch, float body, System.Random rnd)
        {
            // Randomness comes only from the passed generator, never from Unity's Random, so Init
            // stays repeatable.
            float R() => (float)rnd.NextDouble();
            // Four partials with shorter decay and lower level as frequency rises. With pitch
            // 1.09, the first mode sits near 2343.5 Hz, varied by up to 3% either way.
            float[] freqs = { 2150f, 3350f, 4700f, 6100f };
            float[] decays = { 0.02f, 0.014f, 0.009f, 0.006f };
            float[] levels = { 0.55f, 0.38f, 0.22f, 0.12f };
            for (int k = 0; k < freqs.Length; k++)
                Mode(buf, start, gain * levels[k], freqs[k] * pitch * (0.97f + R() * 0.06f),
                    decays[k] * (0.9f + R() * 0.2f), R() * 6.28f);

            // The click is 0.0018 s, which is 79 samples. It is cut short if the buffer ends
            // first. Differencing successive noise values makes it bright, and it fades out
            // linearly.
            int clickLen = Mathf.Min(Sec(0.0018f), buf.Length - start);
            float prev = 0f;
            for (int i = 0; i < clickLen; i++)
            {
                float noise = R() * 2f - 1f;
                float env = 1f - (float)i / clickLen;
                buf[start + i] += (noise - prev) * 0.5f * env * gain;
                prev = noise;
            }

            if (body > 0f)
                Thud(buf, start, gain * body * 0.55f, 190f * (0.95f + R() * 0.1f), 0.012f);
        }

        static void Mode(float[] buf, int start, float amp, float freq, float tau, float phase)
        {
            // A mode lasts 7 time constants, by which point exp(-7) leaves under 0.1% of its
            // level. It is capped at the buffer's remaining length.
            int len = Mathf.Min(Sec(tau * 7f), buf.Length - start);
            // A 13-sample linear fade-in stops each sine from starting with a step.
            int attack = Sec(0.0003f);
            for (int i = 0; i < len; i++)
            {
                float time = i / (float)Rate;
                float env = Mathf.Exp(-time / tau) * (i < attack ? (float)i / attack : 1f);
                buf[start + i] += amp * env * Mathf.Sin(2f * Mathf.PI * freq * time + phase);
            }
        }

        /// <summary>Frekansı hafifçe düşen alçak, sönümlü gövde sesi.</summary>
        static void Thud(float[] buf, int start, float amp, float freq, float tau)
        {
            int len = Mathf.Min(Sec(tau * 6f), buf.Length - start);
            float phase = 0f;
            for (int i = 0; i < len; i++)
            {
                float time = i / (float)Rate;
                // Frequency slides linearly down to 75% over the first tau and then holds. Phase
                // is accumulated per sample, so the pitch change has no jumps.
                phase += 2f * Mathf.PI * freq * (1f - 0.25f * Mathf.Min(1f, time / tau)) / Rate;
                // Exponential decay with a linear fade-in over 35.28 samples, which is 0.8 ms at
                // 44.1 kHz.
                float env = Mathf.Exp(-time / tau) * Mathf.Min(1f, i / 35.28f);
                buf[start + i] += amp * env * Mathf.Sin(phase);
            }
        }

        /// <summary>Taşın kumaş üzerinde kayması: süzülmüş gürültü, yumuşak giriş ve çıkış.</summary>
        static void Slide(float[] buf, int start, float seconds, float amp, System.Random rnd)
        {
            int len = Mathf.Min(Sec(seconds), buf.Length - start);
            float low = 0f, high = 0f, last = 0f;
            for (int i = 0; i < len; i++)
            {
                float noise = (float)rnd.NextDouble() * 2f - 1f;
                // A one-pole low-pass with coefficient 0.35 is followed by a first difference.
                // This removes both the lowest and highest noise and leaves a band.
                low += (noise - low) * 0.35f;
                high = low - last;
                last = low;
                // A half-sine envelope is zero at the start and rises to its peak mid-slide.
                float env = Mathf.Sin(Mathf.PI * ((float)i / len));
                buf[start + i] += high * amp * env * 2.5f;
            }
        }

        static AudioClip Clip(string name, float[] data)
        {
            float peak = 0f;
            foreach (var s in data) peak = Mathf.Max(peak, Mathf.Abs(s));
            // Only buffers peaking above 0.95 are scaled, and they are brought down to exactly
            // 0.95. Quieter clips keep their level.
            if (peak > 0.95f)
                for (int i = 0; i < data.Length; i++) data[i] *= 0.95f / peak;

            int fade = Mathf.Min(data.Length, 220);
            // The last 220 samples, about 5 ms, are faded linearly so the clip ends at zero. The
            // final sample is multiplied by 0.
            for (int i = 0; i < fade; i++) data[data.Length - 1 - i] *= (float)i / fade;

            // Creates a one-channel, non-streamed clip at Rate, filled from the processed buffer.
            var clip = AudioClip.Create(name, data.Length, 1, Rate, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}
