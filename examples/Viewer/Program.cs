// The DataMan example: connects a DM to a media gateway, lists its units, opens the first camera's
// live stream, takes its frames for two seconds, pauses and resumes it, closes it and disconnects.
// Usage: Viewer ADDRESS CONTROL_PORT MEDIA_PORT
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using DataMan;

namespace Viewer
{
    static class Program
    {
        /// <summary>
        /// Queue between the Response handler, which may run on another thread, and WaitFor, which
        /// takes codes out in arrival order; codes nobody waits for are taken and dropped.
        /// </summary>
        static BlockingCollection<ResponseCode> responses = new BlockingCollection<ResponseCode>();

        /// <summary>
        /// Returns true once the wanted code arrives, and false on Connect_Failed or when no code
        /// comes within 5 seconds; the timeout restarts on each take, so a run of other codes can
        /// stretch the wait.
        /// </summary>
        static bool WaitFor(ResponseCode code)
        {
            ResponseCode response;
            while (responses.TryTake(out response, 5000))
            {
                if (response == code)
                    return true;
                if (response == ResponseCode.Connect_Failed)
                    return false;
            }
            return false;
        }

        static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: Viewer ADDRESS CONTROL_PORT MEDIA_PORT");
                return 1;
            }

            DM dm = new DM();
            // Every response is printed and queued, so WaitFor also sees the answers to requests
            // it never waits for.
            dm.Response += e => { Console.WriteLine("Response: {0}", e.ResponseCode); responses.Add(e.ResponseCode); };
            dm.Event += e => Console.WriteLine("Event: {0}, {1} units", e.EventCode, ((List<CS_Unit>)e.Data).Count);

            try
            {
                // the media session's Authenticate_OK comes last
                dm.Connect(args[0], int.Parse(args[1]), int.Parse(args[2]));
                // Returning inside the try still runs the finally block, so the DM disconnects on
                // these early exits too.
                if (!WaitFor(ResponseCode.Authenticate_OK))
                    return 1;

                dm.RequestObjectList(Seq.Increment());
                if (!WaitFor(ResponseCode.ObjectList_OK))
                    return 1;

                foreach (CS_Unit device in dm.GetAllDevices())
                    Console.WriteLine("Device {0}: {1}", device.UID, device.Name);
                foreach (CS_Unit camera in dm.GetAllCameras())
                    Console.WriteLine("Camera {0}: {1} on device {2}", camera.UID, camera.Name, camera.ParentUID);

                // Uses the first camera listed; an empty list throws here, and the finally block
                // still disconnects.
                uint cameraUID = dm.GetAllCameras()[0].UID;
                dm.RequestMediaOpen(cameraUID, (ushort)STREAM_TYPE.LIVE, new CS_SystemTime(), new CS_SystemTime(), 0, 0, Seq.Increment());
                if (!WaitFor(ResponseCode.MediaOpen_OK))
                    return 1;

                int count = 0;
                VideoStream first = null;
                Stopwatch watch = Stopwatch.StartNew();
                // Polls for two seconds: a null frame means none is ready yet, so it sleeps 50 ms
                // instead of spinning, and it keeps only the first frame it sees.
                while (watch.ElapsedMilliseconds < 2000)
                {
                    VideoStream frame = dm.GetNextVideoFrame();
                    if (frame == null)
                    {
                        Thread.Sleep(50);
                        continue;
                    }
                    first = first ?? frame;
                    count++;
                }
                Console.WriteLine("{0} frames", count);
                if (first != null)
                    Console.WriteLine("first frame: media {0}, {1}x{2}", first.MediaID, first.FrameWidth, first.FrameHeight);

                // Pause and play are not confirmed; their responses stay queued until WaitFor for
                // MediaClose_OK skips past them.
                dm.RequestMediaControl(MEDIA_CONTROL.PAUSE, new CS_SystemTime(), 0, 0, 0, 0, Seq.Increment());
                Thread.Sleep(500);
                dm.RequestMediaControl(MEDIA_CONTROL.PLAY, new CS_SystemTime(), 0, 0, 0, 0, Seq.Increment());
                Thread.Sleep(500);

                dm.RequestMediaClose(Seq.Increment());
                // The exit code is 0 only if closing the stream is confirmed.
                return WaitFor(ResponseCode.MediaClose_OK) ? 0 : 1;
            }
            finally
            {
                dm.Disconnect();
            }
        }
    }
}
