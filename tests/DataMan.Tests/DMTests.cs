/*
 * Drives DM end to end through its public calls. Each test builds a GatewayClient, which runs
 * MediaGatewayStub's Gateway on free loopback ports and collects DM's Response and Event
 * callbacks, then sends requests and waits for the matching response code. The tests also check
 * what DM's request calls return: -1 when a request went out and its result will come as a
 * response, and 0 or -2 when DM answers at once. One test answers requests by hand through a
 * ScriptedGateway, and the last ones point DM at a dead port, a stopped gateway or raw bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using DataMan;
using Xunit;

namespace DataMan.Tests
{
    // What DM does, driven through its public calls against the stand-in gateway.
    public class DMTests
    {
        [Fact]
        public void ConnectLogsInTheMediaSession()
        {
            using (GatewayClient client = new GatewayClient())
            {
                // Expect discards the responses it passes over, so Authenticate_OK must be queued
                // after Connect_OK for both to be found.
                client.Connect();
                client.Expect(ResponseCode.Connect_OK);
                client.Expect(ResponseCode.Authenticate_OK);
            }
        }

        [Fact]
        public void ConnectToAPortWhereNothingListensFails()
        {
            // Port 0 lets the system pick a free port; stopping the listener right after leaves
            // that port with nothing listening.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            using (GatewayClient client = new GatewayClient())
            {
                client.DM.Connect("127.0.0.1", port, port);
                Assert.Equal(Description.ConnectionNotEstablished, client.Expect(ResponseCode.Connect_Failed).Description);
            }
        }

        [Fact]
        public void ObjectListGivesTheGatewaysUnits()
        {
            using (GatewayClient client = new GatewayClient())
            {
                client.ListObjects();

                // These UIDs, the VideoUID 1102 and the name come from the units.xml beside the
                // test binaries, which the gateway serves.
                Assert.Equal(new uint[] { 100, 200 }, client.DM.GetAllDevices().Select(unit => unit.UID));
                Assert.Equal(new uint[] { 101, 102, 201 }, client.DM.GetAllCameras().Select(unit => unit.UID));
                Assert.Equal(1102u, ((CS_Camera)client.DM.GetUnit(102)).VideoUID);
                Assert.Equal("Garage NVR", client.DM.GetUnit(200).Name);
                Assert.Same(client.DM.MediaGateways[0], client.DM.GetMediaGatewayIncludingCamera(201));
                Assert.Equal(1, client.DM.MediaGateways[0].UID);
            }
        }

        [Fact]
        public void OpenMediaOpensOneLiveStreamAtATime()
        {
            using (GatewayClient client = new GatewayClient())
            {
                MediaItem item = client.OpenLive(101);
                Assert.Equal(101u, item.CameraUID);
                Assert.Equal(1101u, item.VideoUID);
                Assert.NotEqual(0u, item.MediaID);

                // Reopening the camera that is already open is expected to give -2 at once; 999 is
                // not a listed unit and a playback stream is not served, and both are expected to
                // give 0.
                Assert.Equal(-2, client.Open(101));
                Assert.Equal(0, client.Open(999));
                Assert.Equal(0, client.Open(102, STREAM_TYPE.PLAYBACK));

                // another camera closes the open one first
                Assert.Equal(-1, client.Open(102));
                // The close of camera 101 is expected to come before the open of camera 102.
                Assert.Equal(101u, ((MediaItem)client.Expect(ResponseCode.MediaClose_OK).Data).CameraUID);
                Assert.Equal(102u, ((MediaItem)client.Expect(ResponseCode.MediaOpen_OK).Data).CameraUID);
            }
        }

        [Fact]
        public void RefusedMediaCloseAndOpenAreReported()
        {
            using (GatewayClient client = new GatewayClient())
            using (ScriptedGateway gateway = new ScriptedGateway())
            {
                // Here the test plays the gateway: each Answer replies to DM's pending request
                // with the given result code and XML body.
                gateway.LogIn(client.DM);
                client.DM.RequestObjectList(Seq.Increment());
                gateway.Answer(REQ_TYPE.GET_OBJECT, 0, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "units.xml")));
                client.Expect(ResponseCode.ObjectList_OK);

                Assert.Equal(-1, client.Open(101));
                gateway.Answer(REQ_TYPE.MEDIA_OPEN, 0, "<MediaRequest><CamUID>101</CamUID><VideoUID>1101</VideoUID><MediaID>5</MediaID></MediaRequest>");
                client.Expect(ResponseCode.MediaOpen_OK);

                // a refusal whose body has no MediaRequest
                Assert.Equal(-1, client.DM.RequestMediaClose(Seq.Increment()));
                gateway.Answer(REQ_TYPE.MEDIA_CLOSE, 1, "<Error/>");
                client.Expect(ResponseCode.MediaClose_Failed);

                // a refusal drops the control session: log in again
                gateway.LogIn(client.DM);
                Assert.Equal(-1, client.Open(101));
                gateway.Answer(REQ_TYPE.MEDIA_OPEN, 1, "<Error/>");
                client.Expect(ResponseCode.MediaOpen_Failed);
                // After a refused open, no media is held, so a new open is sent again (-1) rather
                // than refused at once (-2).
                Assert.Equal(-1, client.Open(101));
            }
        }

        [Fact]
        public void FramesOfTheOpenMediaComeOldestFirst()
        {
            using (GatewayClient client = new GatewayClient())
            {
                MediaItem item = client.OpenLive(201);
                Assert.NotNull(client.WaitFrame(3000));
                // The gateway sends a frame every 100 ms, so about five more queue during this
                // wait.
                System.Threading.Thread.Sleep(500);

                List<VideoStream> frames = client.Drain();
                Assert.True(frames.Count > 1);
                Assert.All(frames, frame =>
                {
                    Assert.Equal(item.MediaID, frame.MediaID);
                    // 640 by 480 is the frame size GatewayClient gives its Gateway.
                    Assert.Equal(640, frame.FrameWidth);
                    Assert.Equal(480, frame.FrameHeight);
                });
                List<int> sequences = frames.Select(frame => (int)frame.Header.MediaHeader.Sequence).ToList();
                // The gateway numbers frames 1, 2, 3 and so on, so queue order must match sorted
                // sequence order.
                Assert.Equal(sequences.OrderBy(sequence => sequence), sequences);
            }
        }

        [Fact]
        public void PauseStopsTheFramesAndPlayResumesThem()
        {
            using (GatewayClient client = new GatewayClient())
            {
                client.OpenLive(101);
                Assert.NotNull(client.WaitFrame(3000));

                client.Control(MEDIA_CONTROL.PAUSE);
                client.AssertNoMoreFrames();

                client.Control(MEDIA_CONTROL.PLAY);
                Assert.NotNull(client.WaitFrame(3000));
            }
        }

        [Fact]
        public void CloseMediaStopsTheFrames()
        {
            using (GatewayClient client = new GatewayClient())
            {
                client.ListObjects();
                // With nothing open, closing is expected to give -2 with no request sent.
                Assert.Equal(-2, client.DM.RequestMediaClose(Seq.Increment()));

                Assert.Equal(-1, client.Open(101));
                client.Expect(ResponseCode.MediaOpen_OK);
                Assert.NotNull(client.WaitFrame(3000));

                Assert.Equal(-1, client.DM.RequestMediaClose(Seq.Increment()));
                Assert.Equal(101u, ((MediaItem)client.Expect(ResponseCode.MediaClose_OK).Data).CameraUID);
                client.AssertNoMoreFrames();
            }
        }

        [Fact]
        public void DeviceConnectReachesDMEvent()
        {
            using (GatewayClient client = new GatewayClient())
            {
                client.LogIn();

                DeviceEventArgs e = client.ExpectEvent();
                Assert.Equal(EventCode.ObjectEvent, e.EventCode);
                Assert.Equal(new uint[] { 100, 200 }, ((List<CS_Unit>)e.Data).Select(unit => unit.UID));
                Assert.All((List<CS_Unit>)e.Data, unit => Assert.IsType<CS_Device>(unit));
            }
        }

        [Fact]
        public void DisconnectClosesBothSessions()
        {
            using (GatewayClient client = new GatewayClient())
            {
                client.LogIn();
                client.DM.Disconnect();

                // One Disconnect_OK for each session, the control one and the media one.
                client.Expect(ResponseCode.Disconnect_OK);
                client.Expect(ResponseCode.Disconnect_OK);
            }
        }

        [Fact]
        public void LosingTheGatewayOrGettingAnInvalidPacketDisconnects()
        {
            using (GatewayClient client = new GatewayClient())
            {
                client.LogIn();
                client.Gateway.Stop();
                // Stopping the gateway closes its sockets, which DM is expected to report as a
                // graceful shutdown.
                Assert.Equal(Description.GracefulShutdown, client.Expect(ResponseCode.Disconnect_OK).Description);
            }

            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (GatewayClient client = new GatewayClient())
            {
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                client.DM.Connect("127.0.0.1", port, port);
                // A plain listener takes DM's connection so the test can write raw bytes to it.
                using (Socket gateway = listener.AcceptSocket())
                {
                    // A header-sized run of zero bytes, which DM is expected to reject as
                    // InvalidPacket and disconnect.
                    gateway.Send(new byte[CS_HEADER.Size]);
                    Assert.Equal(Description.InvalidPacket, client.Expect(ResponseCode.Disconnect_OK).Description);
                }
            }
            listener.Stop();
        }
    }
}
