/*
 * Sends an IDeleteReply across a connection as one 4-byte stub id and turns that id back into an
 * object. On the server side the object is a proxy: Encode writes its StubId, and Decode finds or
 * creates a proxy for the id through the Shredi broker. On the client side Encode gets or creates
 * a stub for the local object and writes the stub's id, and Decode looks the stub up and asks the
 * broker for its instance.
 */
using Ixvera.Proglibs.Ipc2;
using System;
using System.IO;

namespace Ixvera.IFace.Shredi
{
    public static class DeleteReplyMarshaller
    {
        public static int SizeOf(IDeleteReply value)
        {
            // The encoding is always one Int32 id, so the size is 4 whatever the object is.
            return 4;
        }

        public static void Encode(BinaryWriter toSend, IDeleteReply deleteReply,
                                ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            if (ch.IsServer)
            {
                // On the server side the reply object is expected to be a proxy that already holds
                // the remote stub id.
                IProxy proxy = deleteReply as IProxy;
                toSend.Write(proxy.StubId);
            }
            else
            {
                // GetOrCreateStub is given the object, its interface type and a factory; the
                // factory builds the stub through the broker with the object as its instance.
                IStub deleteReplyStub =
                    ch.GetOrCreateStub(deleteReply, typeof(IDeleteReply),
                        delegate (Object key, int id, ConnectionHandler handler) {
                            return brokers.Shredi.MakeDeleteReplyStub(key, id, handler, brokers, deleteReply);
            });
                toSend.Write(deleteReplyStub.Id);
            }
        }

        public static IDeleteReply Decode(BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            IDeleteReply deleteReply = null;
            // Both sides read the id first, matching the single Int32 that Encode writes.
            int stubId = data.ReadInt32();
            if (ch.IsServer)
            {
                deleteReply =
                    ch.GetOrCreateProxy(stubId,
                        delegate (int proxyStubId, ConnectionHandler handler) {
                            return brokers.Shredi.MakeDeleteReplyProxy(proxyStubId, handler, brokers);
                        }
                    ) as IDeleteReply;
            }
            else
            {
                var deleteReplyStub = ch.GetStub(stubId);
                deleteReply = brokers.Shredi.GetDeleteReplyInstance(deleteReplyStub);
            }
            return deleteReply;
        }

    }
}
