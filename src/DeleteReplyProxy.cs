/*
 * Stands in for a remote IDeleteReply. Each call writes a header of stub id, module id and
 * function id, then the arguments, sends it through the connection handler and frees the returned
 * buffer. References are counted locally and handed back in a single REMOVE_REF message by
 * ReleaseReferences, which runs when called or from the finalizer. After that the proxy is removed
 * from the handler.
 */
using System;
using Ixvera.Proglibs.Dus;
using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Shredi
{
    internal class DeleteReplyProxy : IDeleteReply, IProxy
    {
        private bool mDisposed;
        private ConnectionHandler mConnectionHandler;
        private readonly IInterfaceBrokers mBrokers;
        private byte mModuleId;
        public int StubId { get; private set; }    // unique identifier

        /// <summary>
        /// Starts at 1 for the reference held when the proxy is created; ReleaseReferences sends
        /// the whole count at once.
        /// </summary>
        private int mReferenceCount = 1;

        internal DeleteReplyProxy(int stubId, ConnectionHandler connectionHandler, IInterfaceBrokers brokers)
        {
            StubId = stubId;
            mConnectionHandler = connectionHandler;
            mBrokers = brokers;
            mModuleId = mConnectionHandler.GetModuleId("shredi");
        }

        ~DeleteReplyProxy()
        {
            try
            {
                // Skips the release if ReleaseReferences was already called, so the count is not
                // sent twice.
                if(!mDisposed)
                {
                    ReleaseReferences();
                }
            }
            catch(System.Exception)
            {
            }
        }

        public void ReleaseReferences()
        {
            mDisposed = true;
            if(mConnectionHandler.IsConnected)
            {
                // 13 bytes: 4 for the stub id, 1 for the module id, 4 for the function id and 4
                // for the count.
                ByteStream toSend = mConnectionHandler.Allocate(13);
                IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
                ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
                IntMarshaller.Encode(toSend.Writer, (int)FunctionID.DELETEREPLY__REMOVE_REF, mConnectionHandler);
                IntMarshaller.Encode(toSend.Writer, mReferenceCount, mConnectionHandler);

                ByteStream data = mConnectionHandler.Send(toSend, true);

                mConnectionHandler.Free(data);
            }

            // Runs even when disconnected, so the handler drops the proxy either way.
            mConnectionHandler.RemoveProxy(StubId);
        }

        public void IncreaseReferenceCount()
        {
            lock(this)
            {
                mReferenceCount++;
            }
        }


        public void DeleteFilesReply(System.Boolean allDeleted)
        {
            // 9 bytes of header (4 stub id + 1 module id + 4 function id) before the bool
            // argument.
            int toSendSize = 9;
            toSendSize += BoolMarshaller.SizeOf(allDeleted);
            ByteStream toSend = mConnectionHandler.Allocate(toSendSize);
            IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
            ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
            IntMarshaller.Encode(toSend.Writer, (int)FunctionID.DELETEREPLY_DELETE_FILES_REPLY, mConnectionHandler);

            BoolMarshaller.Encode(toSend.Writer, allDeleted, mConnectionHandler);

            ByteStream data = mConnectionHandler.Send(toSend, true);

            mConnectionHandler.Free(data);
            // Keeps this proxy reachable until the reply is back, so the finalizer cannot send
            // REMOVE_REF while the call is still running.
            GC.KeepAlive(this);
        }

    }    // class DeleteReplyProxy
}    // namespace Ixvera.IFace.Shredi
