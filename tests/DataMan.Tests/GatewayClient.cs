/*
 * Pairs one DM with its own Gateway and turns DM's callbacks into blocking queues, so a test can
 * wait for a given response, event or frame with a timeout. The helpers build on one another:
 * LogIn connects and waits for authentication, ListObjects adds the object list, and OpenLive adds
 * a live open; Dispose disconnects DM and then stops the gateway.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using DataMan;
using MediaGatewayStub;
using Xunit;

namespace DataMan.Tests
{
    // A DM and the stand-in gateway it talks to, on free loopback ports; Dispose disconnects both.
    sealed class GatewayClient : IDisposable
    {
        /// <summary>
        /// Ports 0 and 0 let the system pick free ports, so tests can run side by side; ControlPort
        /// and MediaPort read back the chosen ones.
        /// </summary>
        public readonly Gateway Gateway = new Gateway(0, 0, Path.Combine(AppContext.BaseDirectory, "units.xml"), 640, 480);
        public readonly DM DM = new DM();
        /// <summary>
        /// DM raises callbacks on its own threads; these queues hand them to the test thread,
        /// responses and events apart.
        /// </summary>
        private readonly BlockingCollection<DeviceEventArgs> responses = new BlockingCollection<DeviceEventArgs>();
        private readonly BlockingCollection<DeviceEventArgs> events = new BlockingCollection<DeviceEventArgs>();

        // The tests block their own pool thread while DM's socket callbacks wait for one:
        // keep enough pool threads that the callbacks are not held back.
        static GatewayClient()
        {
            ThreadPool.SetMinThreads(16, 16);
        }

        public GatewayClient()
        {
            Gateway.Start();
            DM.Response += responses.Add;
            DM.Event += events.Add;
        }

        public void Connect()
        {
            DM.Connect("127.0.0.1", Gateway.ControlPort, Gateway.MediaPort);
        }

        public void LogIn()
        {
            Connect();
            Expect(ResponseCode.Authenticate_OK);
        }

        public void ListObjects()
        {
            LogIn();
            DM.RequestObjectList(Seq.Increment());
            Expect(ResponseCode.ObjectList_OK);
        }

        public int Open(uint cameraUID, STREAM_TYPE streamType = STREAM_TYPE.LIVE)
        {
            return DM.RequestMediaOpen(cameraUID, (ushort)streamType, new CS_SystemTime(), new CS_SystemTime(), 0, 0, Seq.Increment());
        }

        public MediaItem OpenLive(uint cameraUID)
        {
            ListObjects();
            Assert.Equal(-1, Open(cameraUID));
            // OpenLive asserts the open went out as a request (-1) before waiting for its
            // response.
            return (MediaItem)Expect(ResponseCode.MediaOpen_OK).Data;
        }

        public void Control(MEDIA_CONTROL control)
        {
            DM.RequestMediaControl(control, new CS_SystemTime(), 0, 0, 0, 0, Seq.Increment());
        }

        // the next response with this code, passing over the others
        public DeviceEventArgs Expect(ResponseCode code)
        {
            DeviceEventArgs e;
            // Each TryTake waits up to 5 s, so a stream of other responses can stretch the total
            // wait past 5 s.
            while (responses.TryTake(out e, 5000))
            {
                if (e.ResponseCode == code)
                    return e;
            }
            // Assert.Fail throws, so the return after it is never reached.
            Assert.Fail("no " + code);
            return null;
        }

        public DeviceEventArgs ExpectEvent()
        {
            DeviceEventArgs e;
            Assert.True(events.TryTake(out e, 5000), "no event");
            return e;
        }

        public VideoStream WaitFrame(int milliseconds)
        {
            // Polls every 20 ms; a 3000 ms wait is at most 150 polls, plus whatever time the calls
            // themselves take.
            for (int waited = 0; waited < milliseconds; waited += 20)
            {
                VideoStream frame = DM.GetNextVideoFrame();
                if (frame != null)
                    return frame;
                Thread.Sleep(20);
            }
            return null;
        }

        // every frame queued now, oldest first
        public List<VideoStream> Drain()
        {
            List<VideoStream> frames = new List<VideoStream>();
            VideoStream frame;
            while ((frame = DM.GetNextVideoFrame()) != null)
                frames.Add(frame);
            return frames;
        }

        // after in-flight frames have landed and been taken, no new one comes
        public void AssertNoMoreFrames()
        {
            // The 400 ms sleep lets frames already on the way arrive so Drain removes them; then a
            // 600 ms wait, six frames at the gateway's pace, must see none.
            Thread.Sleep(400);
            Drain();
            Assert.Null(WaitFrame(600));
        }

        public void Dispose()
        {
            // DM disconnects first, then the gateway stops, closing whatever connections are left.
            DM.Disconnect();
            Gateway.Stop();
        }
    }
}
