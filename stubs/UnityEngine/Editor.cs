// A plain stand-in for the Unity editor, the host's: [InitializeOnLoadMethod], which the player loop calls when
// play starts, and the media encoder, which creates the file at its path and encodes no picture or sound into it.
using System;
using System.IO;
using Unity.Collections;
using UnityEngine;
namespace UnityEditor
{
    [AttributeUsage(AttributeTargets.Method)] public class InitializeOnLoadMethodAttribute : Attribute {}
}
namespace UnityEditor.Media
{
    public partial struct MediaRational { public MediaRational(int numerator) {} }
    public partial struct VideoTrackAttributes { public uint width, height; public MediaRational frameRate; }
    public partial struct AudioTrackAttributes { public MediaRational sampleRate; public ushort channelCount; }

    public partial class MediaEncoder : IDisposable
    {
        public MediaEncoder(string filePath, VideoTrackAttributes videoAttrs, AudioTrackAttributes audioAttrs) { File.Create(filePath).Dispose(); }
        public bool AddFrame(Texture2D texture) => true;
        public bool AddSamples(NativeArray<float> interleavedSamples) => true;
        public void Dispose() {}
    }
}
