using UnityEngine;

namespace Waterline
{
    /// <summary>
    /// A noise source in the scene. Each frame it sets its AudioSource's volume
    /// and a low-pass cutoff from how well the listener currently hears.
    /// </summary>
    public class CorridorSound : MonoBehaviour
    {
        /// Resting level.
        public float baseVolume = 1f;

        /// Extra volume factor set at run time.
        [System.NonSerialized] public float envelope = 1f;


        AudioSource src;
        AudioLowPassFilter lp;
        void Awake()
        {
            src = GetComponent<AudioSource>();
            lp = gameObject.AddComponent<AudioLowPassFilter>();
        }

        void Update()
        {
            if (src == null) return;
            float heard = Sfx.Listen;
            // Mathf.Lerp clamps heard to 0..1, so volume runs 0.8 to 1.2 times baseVolume *
            // envelope; heard 0.5 gives exactly 1.0.
            src.volume = baseVolume * envelope * Mathf.Lerp(0.8f, 1.2f, heard);
            // Cutoff runs 1500 to 4000 Hz; heard 0.5 gives 2750 Hz.
            lp.cutoffFrequency = Mathf.Lerp(1500f, 4000f, heard);
        }
    }
}
