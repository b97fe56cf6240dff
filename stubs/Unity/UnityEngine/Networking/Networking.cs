// Stand-in for Unity: UnityEngine.Networking for local files only (file:// URIs and plain paths).
// A request is served when sent; its operation is done at once. Audio downloads decode WAV files.
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public string url { get; set; }
        public string method { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public bool isDone { get; private set; }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            string path = LocalPath(url);
            if (path == null)
            {
                // http, https and every other non-file scheme end here with no network access,
                // where Unity would contact the host.
                Finish(Result.ConnectionError, "Cannot resolve destination host");
            }
            else if (!File.Exists(path))
            {
                Finish(Result.ConnectionError, "Cannot connect to destination host");
            }
            else
            {
                byte[] bytes;
                try
                {
                    bytes = File.ReadAllBytes(path);
                }
                catch (Exception exc) when (exc is IOException || exc is UnauthorizedAccessException)
                {
                    bytes = null;
                }
                if (bytes == null)
                {
                    Finish(Result.ConnectionError, "Cannot connect to destination host");
                }
                else
                {
                    string failed = downloadHandler?.Receive(bytes, Path.GetFileNameWithoutExtension(path));
                    Finish(failed == null ? Result.Success : Result.DataProcessingError, failed);
                }
            }
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        public void Dispose()
        {
            downloadHandler?.Dispose();
        }

        private void Finish(Result p_result, string p_error)
        {
            result = p_result;
            error = p_error;
            isDone = true;
        }

        // The file a URI names: a file:// URI or a path; null for any other scheme.
        private static string LocalPath(string p_url)
        {
            if (string.IsNullOrEmpty(p_url))
                return null;
            if (Uri.TryCreate(p_url, UriKind.Absolute, out Uri uri))
                return uri.IsFile ? uri.LocalPath : null;
            return p_url;
        }
    }

    public class DownloadHandler : IDisposable
    {
        private byte[] m_data;

        public byte[] data => m_data;
        public string text => m_data != null ? Encoding.UTF8.GetString(m_data) : null;
        public bool isDone { get; private set; }
        public string error { get; private set; }

        // Takes in the downloaded bytes; gives an error for content it can't use, else null.
        internal string Receive(byte[] p_data, string p_name)
        {
            m_data = p_data;
            error = Process(p_data, p_name);
            isDone = true;
            return error;
        }

        internal virtual string Process(byte[] p_data, string p_name) => null;

        public virtual void Dispose()
        {
        }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        /// <summary>
        /// Gives the text of whatever handler the request holds, and null when it holds none.
        /// Unity's GetContent throws unless the handler is a DownloadHandlerBuffer.
        /// </summary>
        public static string GetContent(UnityWebRequest www) => www.downloadHandler?.text;
    }

    /// <summary>An audio download: a WAV file (PCM 8/16/24/32-bit or 32-bit float) becomes a clip.</summary>
    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        private readonly AudioType m_type;

        public DownloadHandlerAudioClip(string url, AudioType audioType)
        {
            m_type = audioType;
        }

        /// <summary>
        /// Stored only, since nothing here reads streamAudio or compressed. In Unity they choose
        /// streamed or compressed-in-memory loading of the clip.
        /// </summary>
        public bool streamAudio { get; set; }
        public bool compressed { get; set; }
        public AudioClip audioClip { get; private set; }

        public static AudioClip GetContent(UnityWebRequest www)
        {
            // A missing or other kind of handler gives null here, where Unity's GetContent throws.
            return (www.downloadHandler as DownloadHandlerAudioClip)?.audioClip;
        }

        internal override string Process(byte[] p_data, string p_name)
        {
            if (m_type != AudioType.WAV)
                return "Unable to decode " + m_type + " audio";
            audioClip = Wav(p_data, p_name);
            return audioClip == null ? "Unable to decode WAV audio" : null;
        }

        private static AudioClip Wav(byte[] p_data, string p_name)
        {
            if (p_data.Length < 12 || Encoding.ASCII.GetString(p_data, 0, 4) != "RIFF" || Encoding.ASCII.GetString(p_data, 8, 4) != "WAVE")
                return null;
            int format = 0, channels = 0, rate = 0, bits = 0;
            for (int at = 12; at + 8 <= p_data.Length;)
            {
                string id = Encoding.ASCII.GetString(p_data, at, 4);
                int size = BitConverter.ToInt32(p_data, at + 4);
                int body = at + 8;
                if (size < 0 || body + size > p_data.Length)
                    size = p_data.Length - body;
                if (id == "fmt " && size >= 16)
                {
                    format = BitConverter.ToUInt16(p_data, body);
                    channels = BitConverter.ToUInt16(p_data, body + 2);
                    rate = BitConverter.ToInt32(p_data, body + 4);
                    bits = BitConverter.ToUInt16(p_data, body + 14);
                    if (format == 0xFFFE && size >= 26)
                        format = BitConverter.ToUInt16(p_data, body + 24);
                }
                else if (id == "data" && channels > 0 && rate > 0 && (format == 1 || format == 3))
                {
                    int bytes = bits / 8;
                    if (bytes < 1 || bytes > 4 || (format == 3 && bytes != 4))
                        return null;
                    int count = size / bytes / channels * channels;
                    if (count == 0)
                        return null;
                    float[] samples = new float[count];
                    for (int i = 0; i < count; i++)
                    {
                        int p = body + i * bytes;
                        samples[i] = format == 3 ? BitConverter.ToSingle(p_data, p)
                            : bytes == 1 ? (p_data[p] - 128) / 128f
                            : bytes == 2 ? BitConverter.ToInt16(p_data, p) / 32768f
                            : bytes == 3 ? ((p_data[p] | p_data[p + 1] << 8 | (sbyte)p_data[p + 2] << 16)) / 8388608f
                            : BitConverter.ToInt32(p_data, p) / 2147483648f;
                    }
                    return AudioClip.FromSamples(p_name, samples, channels, rate);
                }
                at = body + size + (size & 1);
            }
            return null;
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            return new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
        }
    }
}
