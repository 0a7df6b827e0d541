// Stand-in for the Unity engine: UnityEngine.Networking (UnityWebRequest for file:// URIs, UnityWebRequestMultimedia,
// DownloadHandler, DownloadHandlerAudioClip). Requests read local files only; the operation finishes on the next frame.
using System;
using System.IO;

namespace UnityEngine.Networking
{
    /// <summary>
    /// Instead of doing a network transfer as Unity does, sending a request reads a local file
    /// synchronously, and any URI that is not a file gives ConnectionError. The operation is then
    /// queued in PendingRequests and reports done only when CompleteDue runs on a later frame.
    /// </summary>
    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class DownloadHandler : IDisposable
    {
        internal byte[] m_Data;
        public bool isDone { get; internal set; }
        public string error { get; internal set; }
        internal virtual void Receive(byte[] bytes, string name) { m_Data = bytes; }
        public virtual void Dispose() { }
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly AudioType m_Type;
        AudioClip m_Clip;

        /// <summary>
        /// The uri argument is ignored; the file that is read comes from the request's own url.
        /// </summary>
        public DownloadHandlerAudioClip(string uri, AudioType audioType) { m_Type = audioType; }

        /// <summary>
        /// The value is only stored and changes nothing about how the clip is loaded.
        /// </summary>
        public bool streamAudio { get; set; }

        internal override void Receive(byte[] bytes, string name)
        {
            base.Receive(bytes, name);
            if (AudioHeader.TryRead(bytes, m_Type, out var header))
                m_Clip = AudioClip.FromHeader(name, header);
            else
                error = "Unable to decode the audio data (" + m_Type + ")";
        }

        public static AudioClip GetContent(UnityWebRequest www)
        {
            if (www == null) throw new ArgumentNullException(nameof(www));
            if (!(www.downloadHandler is DownloadHandlerAudioClip handler))
                throw new InvalidOperationException("The UnityWebRequest has no DownloadHandlerAudioClip.");
            return handler.m_Clip;
        }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, ProtocolError = 3, DataProcessingError = 4 }

        UnityWebRequestAsyncOperation m_Operation;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public string url { get; set; }
        public string method { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public string error { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public bool isNetworkError => result == Result.ConnectionError;
        public bool isHttpError => result == Result.ProtocolError;

        /// <summary>Reads the file behind a file:// URI now; the operation reports done on the next frame.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_Operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its field cannot be altered");
            m_Operation = new UnityWebRequestAsyncOperation { webRequest = this };
            Perform();
            PendingRequests.Add(m_Operation);
            return m_Operation;
        }

        void Perform()
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || !uri.IsFile)
            {
                result = Result.ConnectionError;
                error = "Cannot connect to destination host";
                return;
            }
            string path = uri.LocalPath;
            if (!File.Exists(path))
            {
                result = Result.ConnectionError;
                error = "Cannot connect to destination host";
                return;
            }
            byte[] bytes;
            try { bytes = File.ReadAllBytes(path); }
            catch (Exception e)
            {
                result = Result.ConnectionError;
                error = e.Message;
                return;
            }
            if (downloadHandler != null)
            {
                downloadHandler.Receive(bytes, Path.GetFileNameWithoutExtension(path));
                downloadHandler.isDone = true;
                if (downloadHandler.error != null)
                {
                    result = Result.DataProcessingError;
                    error = downloadHandler.error;
                    return;
                }
            }
            result = Result.Success;
        }

        public void Dispose()
        {
            downloadHandler?.Dispose();
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
    }

    /// <summary>Sent requests finish at the start of the next frame's coroutine step.</summary>
    internal static class PendingRequests
    {
        static readonly System.Collections.Generic.List<UnityWebRequestAsyncOperation> s_Pending = new System.Collections.Generic.List<UnityWebRequestAsyncOperation>();

        internal static void Add(UnityWebRequestAsyncOperation op)
        {
            s_Pending.Add(op);
        }

        internal static void CompleteDue()
        {
            if (s_Pending.Count == 0) return;
            foreach (var op in s_Pending.ToArray())
            {
                s_Pending.Remove(op);
                op.Complete();
            }
        }

        internal static void Reset() => s_Pending.Clear();
    }
}
