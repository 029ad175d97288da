using TowerTime.SimCore.Core;
using UnityEngine;

namespace TowerTime.Client
{
    /// <summary>
    /// UI and build sounds. There are no audio assets yet, so the three placeholder tones are
    /// generated in code: a short tick for every button, a rising chirp when the sim applies one of
    /// the player's commands and a low falling buzz when it rejects one.
    ///
    /// UiClick is static because the menu clicks before any tower (and so any SoundManager)
    /// exists; the tones play through one shared AudioSource made on first use.
    /// </summary>
    public sealed class SoundManager : MonoBehaviour
    {
        const int SampleRate = 22050;

        static AudioSource _source;
        static AudioClip _click, _applied, _rejected;
        SimHost _host;

        public void Init(Bootstrap boot, SimHost host)
        {
            _host = host;
            _host.CommandApplied += OnCommandApplied;
        }

        void OnDestroy()
        {
            if (_host != null) _host.CommandApplied -= OnCommandApplied;
        }

        public static void UiClick() => Play(_click != null ? _click : (_click = Tone("click", 1800f, 1200f, 0.03f, 0.35f)));

        // SimHost raises this for every result, so the player hears each build or removal land and
        // each refusal that SimHost.LastCommandError spells out.
        void OnCommandApplied(SimCommand cmd, CommandResult result)
        {
            if (result.Ok) Play(_applied != null ? _applied : (_applied = Tone("applied", 520f, 780f, 0.12f, 0.4f)));
            else Play(_rejected != null ? _rejected : (_rejected = Tone("rejected", 220f, 150f, 0.25f, 0.45f)));
        }

        static void Play(AudioClip clip)
        {
            // The source goes with its scene (ExitVisit reloads it); the next sound makes a new one.
            if (_source == null) _source = new GameObject("TowerTime Sound").AddComponent<AudioSource>();
            _source.PlayOneShot(clip);
        }

        /// <summary>A sine sweep from one pitch to another with a linear fade-out.</summary>
        static AudioClip Tone(string name, float fromHz, float toHz, float seconds, float volume)
        {
            int n = Mathf.RoundToInt(SampleRate * seconds);
            var data = new float[n];
            float phase = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / n;
                phase += 2f * Mathf.PI * Mathf.Lerp(fromHz, toHz, t) / SampleRate;
                data[i] = Mathf.Sin(phase) * volume * (1f - t);
            }
            var clip = AudioClip.Create(name, n, 1, SampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}
