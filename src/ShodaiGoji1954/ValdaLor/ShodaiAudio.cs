using System;
using System.Collections;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.Networking;

namespace ShodaiGoji1954.ValdaLor;

/// <summary>
/// The opening roar (Clip) and the roar on the first block (BlockedClip). Both stay null until
/// loaded, and a null clip is skipped.
/// </summary>
public static class ShodaiRoarAudio
{
    public static AudioClip Clip, BlockedClip;

    /// <summary>
    /// Copies the resource embedded in this assembly under name to
    /// BepInEx/cache/KaijuProject/Godzilla/name (kept when the cached bytes already match), then
    /// decodes that file. done receives the clip only when it loaded and is not empty; failures
    /// are logged and nothing is passed on.
    /// </summary>
    public static IEnumerator LoadEmbedded(string name, AudioType type, Action<AudioClip> done)
    {
        string path;
        try
        {
            path = Extract(name);
        }
        catch (Exception e)
        {
            Warn("GODZILLA_AUDIO_CACHE_FAILED " + name + ": " + e.Message);
            yield break;
        }
        if (path == null)
        {
            Warn("GODZILLA_AUDIO_MISSING " + name);
            yield break;
        }
        // The local path becomes a file URI so UnityWebRequest can read it from disk.
        using (var request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, type))
        {
            // Decodes the whole clip up front so GetContent returns complete audio.
            ((DownloadHandlerAudioClip)request.downloadHandler).streamAudio = false;
            yield return request.SendWebRequest();
            if (request.isNetworkError || request.isHttpError)
            {
                Warn("GODZILLA_AUDIO_DECODE_FAILED " + name + ": " + request.error);
                yield break;
            }
            var clip = DownloadHandlerAudioClip.GetContent(request);
            if (clip == null || clip.length <= 0f)
            {
                Warn("GODZILLA_AUDIO_EMPTY " + name);
                yield break;
            }
            clip.name = name;
            ShodaiPlugin.Log?.LogInfo("GODZILLA_AUDIO_READY file=" + name + " seconds=" + clip.length);
            done(clip);
        }
    }

    /// <summary>
    /// Null when the assembly holds no such resource. The data is written to a uniquely named
    /// temporary file first, so a failure never leaves a partial file under the final name.
    /// </summary>
    private static string Extract(string name)
    {
        byte[] data;
        using (var source = typeof(ShodaiRoarAudio).Assembly.GetManifestResourceStream(name))
        {
            if (source == null) return null;
            using var memory = new MemoryStream();
            source.CopyTo(memory);
            data = memory.ToArray();
        }
        string folder = Path.Combine(Paths.BepInExRootPath, "cache", "KaijuProject", "Godzilla");
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, name);
        if (File.Exists(path) && File.ReadAllBytes(path).SequenceEqual(data)) return path;
        string temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllBytes(temp, data);
            if (File.Exists(path)) File.Delete(path);
            File.Move(temp, path);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
        return path;
    }

    private static void Warn(string message) => ShodaiPlugin.Log?.LogWarning(message);
}

/// <summary>
/// The footfall sound. While it is null, steps are silent.
/// </summary>
public static class ShodaiStepAudio
{
    public static AudioClip Clip;
}

/// <summary>
/// The White Heat charge breath and the beam jet, both looped. Either may be null.
/// </summary>
public static class WhiteHeatAudio
{
    public static AudioClip Breath, Jet;
}
