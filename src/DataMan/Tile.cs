/*
 * Holds the identity of one shown stream and a first-in, first-out queue of its frames. One thread
 * adds frames while another takes them, so every queue access and Reset go through the same lock.
 */
using System;
using System.Collections.Generic;

namespace DataMan
{
    // The current view's frame queue
    class Tile
    {
        public uint CameraUID;
        public uint VideoUID;
        public uint MediaID;
        public UInt16 FrameWidth;
        public UInt16 FrameHeight;
        public CODEC_TYPE VideoFormat;

        private Queue<VideoStream> frames = new Queue<VideoStream>();
        private Object thisLock = new Object();

        // called on the media connection's worker thread
        public void AddVideoStream(VideoStream videoStream)
        {
            lock (thisLock)
            {
                frames.Enqueue(videoStream);
            }
        }

        public VideoStream GetNextVideoFrame()
        {
            lock (thisLock)
            {
                // Returns null when the queue is empty, so a reader can poll without checking
                // Count first.
                return (frames.Count > 0) ? frames.Dequeue() : null;
            }
        }

        public void Reset()
        {
            lock (thisLock)
            {
                // Reset clears only the three IDs and the queue; FrameWidth, FrameHeight and
                // VideoFormat keep their values.
                CameraUID = 0;
                VideoUID = 0;
                MediaID = 0;
                frames.Clear();
            }
        }
    }
}
