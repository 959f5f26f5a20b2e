using UnityEngine;

namespace Waterline
{
    // Holds a synthesized phrase clip on its owner and destroys the clip when the owner is destroyed.
    public sealed class MumblePhraseLifetime : MonoBehaviour
    {
        /// <summary>
        /// Runtime-created clips are not freed with their GameObject, hence this hook.
        /// </summary>
        public AudioClip clip;

        void OnDestroy()
        {
            if (clip) Destroy(clip);
        }
    }
}
