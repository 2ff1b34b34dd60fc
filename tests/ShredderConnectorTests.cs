/*
 * Drives ShredderConnector end to end: each call made on the client must appear as a line in the
 * recording Session on the server, with its arguments in order. Each Request callback must also
 * reach the client's Reply. xUnit builds a fresh instance per test, so the constructor and Dispose
 * frame every test with register-and-connect and disconnect-and-unregister. Later tests cover stub
 * ids, a stopped server, a custom broker, count decoding and a lost connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using Ixvera.IFace.Shredi;
using Ixvera.Proglibs.Ipc2;
using Xunit;

namespace Ixvera.IFace.Shredi.Tests
{
    /// <summary>
    /// Each test serves a recording IShredder through ShredderConnector over loopback and connects
    /// a client to it; the tests of one class run one after another, as the connector is shared.
    /// </summary>
    public class ShredderConnectorTests : IDisposable
    {
        private readonly Shredder mShredder = new Shredder();
        private readonly IShredder mClient;

        public ShredderConnectorTests()
        {
            // The server is registered first, because Connect opens a connection to its listener.
            ShredderConnector.RegisterServer(mShredder);
            mClient = ShredderConnector.Connect();
        }

        public void Dispose()
        {
            // Runs after every test, including those that already disconnected or stopped the
            // server.
            ShredderConnector.Disconnect(mClient);
            ShredderConnector.UnregisterServer();
        }

        [Fact]
        public void RegisterClientReachesTheServerWithItsName()
        {
            mClient.RegisterClient("alice");
            Assert.Equal("alice", mShredder.Session.Name);
        }

        [Fact]
        public void DeleteFilesCarriesItsArgumentsAndResult()
        {
            var session = mClient.RegisterClient("alice");
            Assert.True(session.DeleteFiles(new List<string> { "a.txt", "b.txt", "c.txt" }, true, false));
            // The expected line shows the files in the order sent, then sensitiveData, then
            // forceDelete.
            Assert.Equal(new[] { "DeleteFiles a.txt,b.txt,c.txt True False" }, mShredder.Session.Calls);
        }

        [Fact]
        public void DeleteFilesRequestRepliesThroughTheCallback()
        {
            var reply = new Reply();
            mClient.RegisterClient("alice").DeleteFilesRequest(new List<string> { "a.txt", "b.txt" }, false, true, reply);
            Assert.Equal(new[] { "DeleteFilesRequest a.txt,b.txt False True" }, mShredder.Session.Calls);
            // AllDeleted stays null until the callback runs, so this fails on a missing reply as
            // well as on false.
            Assert.True(reply.AllDeleted);
        }

        [Fact]
        public void DeleteAllFilesInDirectoryAndItsRequest()
        {
            var reply = new Reply();
            var session = mClient.RegisterClient("alice");
            Assert.True(session.DeleteAllFilesInDirectory("/tmp/x", true, false));
            session.DeleteAllFilesInDirectoryRequest("/tmp/y", false, true, reply);
            // Both calls reach the one shared Session, so its list holds them in call order.
            Assert.Equal(new[] { "DeleteAllFilesInDirectory /tmp/x True False", "DeleteAllFilesInDirectoryRequest /tmp/y False True" },
                         mShredder.Session.Calls);
            Assert.True(reply.AllDeleted);
        }

        [Fact]
        public void UnregisterClientReachesTheServer()
        {
            mClient.RegisterClient("alice").UnregisterClient();
            Assert.Equal(new[] { "UnregisterClient" }, mShredder.Session.Calls);
        }

        [Fact]
        public void ReleasedSessionIsHandedOutUnderANewStubId()
        {
            var first = (IProxy)mClient.RegisterClient("alice");
            // The server's Shredder returns the same Session every time, so the server keeps one
            // stub for it and the client gets the same proxy back.
            Assert.Same(first, mClient.RegisterClient("alice"));
            first.ReleaseReferences();
            // Once the references are released the stub is dropped, so the same Session is handed
            // out again under a new stub id.
            Assert.NotEqual(first.StubId, ((IProxy)mClient.RegisterClient("alice")).StubId);
        }

        [Fact]
        public void ConnectFailsAfterUnregisterServer()
        {
            // With the listener stopped, Connect finds nothing accepting on the port.
            ShredderConnector.UnregisterServer();
            Assert.ThrowsAny<SocketException>(() => ShredderConnector.Connect());
        }

        [Fact]
        public void CustomBrokerMakesTheSessionProxy()
        {
            var brokers = new Brokers();
            // This client uses these brokers instead of the default ones, so its session proxy
            // comes from Broker.MakeServerSessionProxy.
            var client = ShredderConnector.ConnectUsingBrokers(brokers);
            var session = client.RegisterClient("bob");
            Assert.Same(brokers.Broker.Made, session);
            // This second client is disconnected here, because Dispose only disconnects mClient.
            ShredderConnector.Disconnect(client);
        }

        [Fact]
        public void FilesDecodeRejectsANegativeCount()
        {
            // The four bytes hold the int -1, read as the file count.
            var data = new BinaryReader(new MemoryStream(BitConverter.GetBytes(-1)));
            Assert.Throws<InvalidDataException>(() => FilesMarshaller.Decode(data, null, null));
        }

        [Fact]
        public void CallWithAResultFailsOnceDisconnected()
        {
            var session = mClient.RegisterClient("alice");
            // Disconnecting closes the connection, so the call below gets no reply.
            ShredderConnector.Disconnect(mClient);
            var error = Assert.Throws<InvalidOperationException>(() => session.DeleteFiles(new List<string> { "a.txt" }, false, false));
            // Only part of the message is checked, so the rest of its wording may change.
            Assert.Contains("connection was lost", error.Message);
        }

        /// <summary>
        /// Records each call as one line of its name and arguments, and reports every delete as
        /// successful.
        /// </summary>
        private class Session : IServerSession
        {
            public string Name;
            public readonly List<string> Calls = new List<string>();

            public bool DeleteFiles(List<string> files, bool sensitiveData, bool forceDelete)
            {
                Calls.Add($"DeleteFiles {string.Join(",", files)} {sensitiveData} {forceDelete}");
                return true;
            }

            public void DeleteFilesRequest(List<string> files, bool sensitiveData, bool forceDelete, IDeleteReply deleteReply)
            {
                Calls.Add($"DeleteFilesRequest {string.Join(",", files)} {sensitiveData} {forceDelete}");
                // The reply is always true, the value the tests assert on.
                deleteReply.DeleteFilesReply(true);
            }

            public bool DeleteAllFilesInDirectory(string directory, bool sensitiveData, bool forceDelete)
            {
                Calls.Add($"DeleteAllFilesInDirectory {directory} {sensitiveData} {forceDelete}");
                return true;
            }

            public void DeleteAllFilesInDirectoryRequest(string directory, bool sensitiveData, bool forceDelete, IDeleteReply deleteReply)
            {
                Calls.Add($"DeleteAllFilesInDirectoryRequest {directory} {sensitiveData} {forceDelete}");
                deleteReply.DeleteFilesReply(true);
            }

            public void UnregisterClient()
            {
                Calls.Add("UnregisterClient");
            }
        }

        private class Shredder : IShredder
        {
            /// <summary>
            /// One Session serves all registrations, which is what makes repeated RegisterClient
            /// calls yield the same proxy.
            /// </summary>
            public readonly Session Session = new Session();

            public IServerSession RegisterClient(string name)
            {
                Session.Name = name;
                return Session;
            }
        }

        private class Reply : IDeleteReply
        {
            public bool? AllDeleted;

            public void DeleteFilesReply(bool allDeleted)
            {
                AllDeleted = allDeleted;
            }
        }

        private class Broker : InterfaceBroker
        {
            public IProxy Made;

            public override IProxy MakeServerSessionProxy(int id, ConnectionHandler ch, IInterfaceBrokers brokers)
            {
                // The base broker still builds the proxy; the override only keeps it so the test
                // can compare.
                return Made = base.MakeServerSessionProxy(id, ch, brokers);
            }
        }

        private class Brokers : IInterfaceBrokers
        {
            public readonly Broker Broker = new Broker();
            public InterfaceBroker Shredi => Broker;
        }
    }
}
