// Stand-in for a Smacker (.SMK) video player: it reads the file's header (SMK2/SMK4 signature,
// width, height, frame count, frame rate) and steps the frames in time, drawing nothing and
// playing no sound. Its texture stays black.
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace Smacker
{
    public sealed class SmackerPlayer : IDisposable
    {
        private readonly bool loop;
        private readonly float frameSeconds;
        private readonly int frames;
        private float elapsed;
        private AudioSource audio;
        private int frame;

        public bool IsFinished { get; private set; }
        public Texture Texture { get; private set; }

        /// <summary>Throws when the file can't be read or isn't a Smacker movie.</summary>
        public SmackerPlayer(string path, bool loop, bool withAudio)
        {
            byte[] header = new byte[24];
            using (FileStream file = File.OpenRead(path))
                if (file.Read(header, 0, header.Length) < header.Length)
                    throw new InvalidDataException(path + " is too short for a Smacker header");
            string signature = Encoding.ASCII.GetString(header, 0, 4);
            if (signature != "SMK2" && signature != "SMK4")
                throw new InvalidDataException(path + " isn't a Smacker movie");
            int width = BitConverter.ToInt32(header, 4);
            int height = BitConverter.ToInt32(header, 8);
            frames = BitConverter.ToInt32(header, 12);
            int rate = BitConverter.ToInt32(header, 16);
            // Positive: milliseconds a frame; negative: tens of microseconds; zero: ten a second.
            frameSeconds = rate > 0 ? rate / 1000f : rate < 0 ? -rate / 100000f : 0.1f;
            if (width <= 0 || height <= 0 || frames <= 0)
                throw new InvalidDataException(path + " has no frames");
            this.loop = loop;
            Texture = new Texture2D(width, height);
        }

        public void PlayAudio(AudioSource source)
        {
            audio = source;
        }

        public void Tick(float seconds)
        {
            if (IsFinished)
                return;
            elapsed += seconds;
            int at = (int)(elapsed / frameSeconds);
            if (at >= frames && !loop)
            {
                IsFinished = true;
                return;
            }
            frame = at % frames;
        }

        public void Dispose()
        {
            Texture = null;
            audio = null;
            IsFinished = true;
        }
    }
}
