/*
 * At editor load, points ReelCapture's open, frame, sample and close delegates at one static
 * MediaEncoder, so a take runs as Open, then AddFrame and AddSamples calls, then Close. Frames and
 * samples that arrive with no encoder open are dropped.
 */
using System;
using UnityEditor;
using UnityEditor.Media;

namespace Waterline
{
    // The editor-side encoder that ReelCapture hands its frames and rendered audio to:
    // one file a take, through the editor's media encoder.
    static class ReelEncoder
    {
        static MediaEncoder encoder;

        [InitializeOnLoadMethod]
        static void Hook()
        {
            ReelCapture.Open = Open;
            ReelCapture.AddFrame = f => encoder?.AddFrame(f);
            ReelCapture.AddSamples = s => encoder?.AddSamples(s);
            ReelCapture.Close = Close;
        }

        static string Open(string path, int width, int height, int fps, int sampleRate, int channels)
        {
            // Ends any take still open, so a second Open closes the earlier file before replacing
            // it.
            Close();
            var video = new VideoTrackAttributes { width = (uint)width, height = (uint)height, frameRate = new MediaRational(fps) };
            var audio = new AudioTrackAttributes { sampleRate = new MediaRational(sampleRate), channelCount = (ushort)channels };
            // On failure the field stays null and the exception's message is returned; null means
            // success.
            try { encoder = new MediaEncoder(path, video, audio); }
            catch (Exception e) { return e.Message; }
            return null;
        }

        static void Close()
        {
            encoder?.Dispose();
            encoder = null;
        }
    }
}
