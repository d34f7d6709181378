using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using DataMan;
using Xunit;

namespace DataMan.Tests
{
    // A gateway played by the test over raw sockets, for the replies the stand-in never gives.
    // Its media port is listened on but never answered.
    sealed class ScriptedGateway : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, read back from LocalEndpoint.
        /// </summary>
        private readonly TcpListener controlListener = new TcpListener(IPAddress.Loopback, 0);
        private readonly TcpListener mediaListener = new TcpListener(IPAddress.Loopback, 0);
        private Socket control;

        public ScriptedGateway()
        {
            controlListener.Start();
            mediaListener.Start();
        }

        // connects the DM and answers its control session's login
        public void LogIn(DM dm)
        {
            dm.Connect("127.0.0.1", ((IPEndPoint)controlListener.LocalEndpoint).Port, ((IPEndPoint)mediaListener.LocalEndpoint).Port);
            // Connect can complete before this because the started listener queues the connection.
            control = controlListener.AcceptSocket();
            Answer(REQ_TYPE.LOG_IN, 0, "<LoginXml/>");
        }

        // reads the next request, which must be this command, and replies to it
        public void Answer(REQ_TYPE command, UInt16 resCode, string xml)
        {
            byte[] headerBytes = Read(CS_HEADER.Size);
            CS_HEADER request = new CS_HEADER(headerBytes, CS_HEADER.Size);
            // The body is read and dropped so the stream stays aligned on the next header.
            Read(request.BodySize);
            Assert.Equal(command, request.Command);

            // The reply reuses the request's header, so its command and other fields carry over
            // unchanged.
            request.ResCode = resCode;
            request.BodyType = CS_PACKET_TYPE.X_REQUEST;
            Send(request, Encoding.UTF8.GetBytes(xml));
        }

        private void Send(CS_HEADER header, byte[] body)
        {
            header.Delimeter = new byte[] { 0x54, 0x53, 0x4D, 0x00 };
            // Must match the bytes sent after the header, since the receiver sizes its body read
            // from it.
            header.BodySize = body.Length;
            control.Send(header.GetHeader());
            control.Send(body);
        }

        private byte[] Read(int size)
        {
            byte[] bytes = new byte[size];
            new NetworkStream(control).ReadExactly(bytes, 0, size);
            return bytes;
        }

        public void Dispose()
        {
            if (control != null)
                control.Close();
            controlListener.Stop();
            mediaListener.Stop();
        }
    }
}
