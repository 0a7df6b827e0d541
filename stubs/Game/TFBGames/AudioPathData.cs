// Stands in for the game's code: a reference to a sound effect (its path and the clips that vary it).
using UnityEngine;

namespace TFBGames
{
    [System.Serializable]
    public class AudioPathData
    {
        public string Path;
        public AudioClip[] Clips;

        public AudioPathData() { }

        public AudioPathData(string path, params AudioClip[] clips)
        {
            Path = path;
            Clips = clips;
        }
    }
}
