// Stand-in for Unity audio: clips that hold sample data, sources that play them over host time
// and report their output at the play position, the listener, and a microphone device that the
// host feeds with samples.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        private float[] _data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => (float)samples / frequency;

        /// <summary>
        /// The stream argument is ignored and the whole clip is always held in memory, while Unity
        /// streams a clip that is created with it set.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };

        public bool SetData(Il2CppStructArray<float> data, int offsetSamples)
        {
            for (int i = 0; i < data.Length; i++) _data[(offsetSamples * channels + i) % _data.Length] = data[i];
            return true;
        }

        /// <summary>Reads from the offset on, wrapping at the end of the clip.</summary>
        public bool GetData(Il2CppStructArray<float> data, int offsetSamples)
        {
            for (int i = 0; i < data.Length; i++) data[i] = _data[(offsetSamples * channels + i) % _data.Length];
            return true;
        }

        internal float Sample(long frame) => frame < 0 || frame >= samples ? 0f : _data[frame * channels];
    }

    public static class AudioListener
    {
        public static bool pause { get; set; }
        public static float volume { get; set; } = 1f;
    }

    public sealed class AudioSource : Behaviour
    {
        private readonly List<(AudioClip Clip, float Volume, float Start)> _oneShots = new();
        private float _start;
        private bool _playing;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool mute { get; set; }
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public bool ignoreListenerPause { get; set; }
        public bool ignoreListenerVolume { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float dopplerLevel { get; set; } = 1f;
        public int priority { get; set; } = 128;
        /// <summary>
        /// This is always false here; in Unity it is true while the source is silenced by the voice
        /// limit.
        /// </summary>
        public bool isVirtual => false;

        /// <summary>One-shot clips played so far, with their volume scale (the host's view).</summary>
        public IEnumerable<(AudioClip Clip, float Volume)> OneShots => _oneShots.Select(s => (s.Clip, s.Volume));

        public bool isPlaying => Playing(clip, _start, _playing) || _oneShots.Any(s => Playing(s.Clip, s.Start, true));

        private bool Playing(AudioClip played, float start, bool on) =>
            on && played != null && (loop && played == clip || Time.unscaledTime - start < played.length);

        public void Play() { _start = Time.unscaledTime; _playing = true; }
        public void Stop() { _playing = false; _oneShots.Clear(); }
        public void PlayOneShot(AudioClip oneShot, float volumeScale) => _oneShots.Add((oneShot, volumeScale, Time.unscaledTime));

        /// <summary>The last samples played up to now, from the clip and any one-shots.</summary>
        public void GetOutputData(Il2CppStructArray<float> samples, int channel)
        {
            // The channel argument is ignored and only the first channel of each clip is mixed,
            // whereas Unity returns the channel that is asked for.
            for (int i = 0; i < samples.Length; i++) samples[i] = 0f;
            if (_playing) Mix(samples, clip, _start, 1f, loop);
            foreach (var shot in _oneShots) Mix(samples, shot.Clip, shot.Start, shot.Volume, false);
        }

        private static void Mix(Il2CppStructArray<float> samples, AudioClip played, float start, float scale, bool looping)
        {
            if (played == null) return;
            long end = (long)((Time.unscaledTime - start) * played.frequency);
            for (int i = 0; i < samples.Length; i++)
            {
                long frame = end - samples.Length + i;
                if (looping && frame >= 0) frame %= played.samples;
                samples[i] += played.Sample(frame) * scale;
            }
        }
    }

    /// <summary>Capture devices; the host lists them and feeds what the player says.</summary>
    public static class Microphone
    {
        private static AudioClip s_clip;
        private static string s_device;
        private static int s_position;

        public static string[] devices { get; set; } = Array.Empty<string>();

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            if (devices.Length == 0) return null;
            s_device = deviceName ?? devices[0];
            s_position = 0;
            return s_clip = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false);
        }

        public static void End(string deviceName) => s_clip = null;
        public static bool IsRecording(string deviceName) => s_clip != null && (deviceName ?? devices.FirstOrDefault()) == s_device;
        public static int GetPosition(string deviceName) => IsRecording(deviceName) ? s_position : 0;
        /// <summary>
        /// This always reports 0 and 0, which Unity uses to mean a device that takes any frequency.
        /// </summary>
        public static void GetDeviceCaps(string deviceName, out int minFreq, out int maxFreq) { minFreq = 0; maxFreq = 0; }

        /// <summary>The host's side: writes captured samples at the record position, looping.</summary>
        public static void Feed(float[] captured)
        {
            if (s_clip == null) return;
            s_clip.SetData(new Il2CppStructArray<float>(captured), s_position);
            s_position = (s_position + captured.Length) % s_clip.samples;
        }

        internal static void Reset() { s_clip = null; s_device = null; devices = Array.Empty<string>(); }
    }
}
