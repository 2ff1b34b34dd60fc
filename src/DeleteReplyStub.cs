using Ixvera.Proglibs.Ipc2;
using Ixvera.Proglibs.Dus;
using System;

namespace Ixvera.IFace.Shredi
{
    /// <summary>
    /// Client-side dispatcher for callbacks sent by the server into a local IDeleteReply.
    /// </summary>
    internal class DeleteReplyStub : IStub
    {
        private readonly byte mModuleId;
        private readonly ConnectionHandler mConnection;
        private readonly IInterfaceBrokers mBrokers;
        private int mReferenceCount = 1;

        internal DeleteReplyStub(Object key, int id, ConnectionHandler ch,
                                IInterfaceBrokers brokers, IDeleteReply instance)
        {
            mModuleId = ch.GetModuleId("shredi");
            Key       = key;
            Id        = id;
            mConnection = ch;
            mBrokers    = brokers;

            Instance   = instance;
        }

        /* Returns the C# implementation object.
           If this is null, then nothing on the server is reachable. */
        internal IDeleteReply Instance { get; private set; }

        /* Stub identifier */
        public int Id { get; private set; }

        /* An object instance that serves as a unique key for the implementation class. */
        public Object Key { get; private set; }

        public bool LogCall(int methodId)
        {
            return true;
        }

        /* Called from the ConnectionHandler when data is received on the channel. */
        public ByteStream Receive(ByteStream data, ConnectionHandler ch)
        {
            // Stays null only when the method id is unknown and Fatal has been called.
            ByteStream toSend = null;

            // Extract module id
            ByteMarshaller.Decode(data.Reader, ch);
            // Extract method id
            int methodId = IntMarshaller.Decode(data.Reader, ch);
            // The id is the FunctionID ordinal and must match the server's numbering.
            FunctionID funcId = (FunctionID)methodId;

            switch(funcId)
            {
            // Sent by DeleteReplyProxy.ReleaseReferences with its accumulated count.
            case FunctionID.DELETEREPLY__REMOVE_REF:
                {
                    // Extract parameters to s1
                    int amount = IntMarshaller.Decode(data.Reader, ch);

                    // Call implementation
                    DecreaseReferenceCountLocked(amount);

                    // Marshal returning parameters
                    /* void return */

                    // Return result to stub
                    toSend = ch.Allocate(0);
                    // all parameters are marshalled, thus input buffer can be released.
                    ch.Free(data);
                }
                break;

            // Completion callback for an asynchronous delete request; the reply is empty.
            case FunctionID.DELETEREPLY_DELETE_FILES_REPLY:
                {
                    // Extract parameters to s1
                    System.Boolean allDeleted = BoolMarshaller.Decode(data.Reader, ch);

                    // Data fully used
                    ch.Free(data);

                    // Call implementation
                    Instance.DeleteFilesReply(allDeleted);

                    // Marshal returning parameters
                    /* void return */

                    int toSendSize0 = 0;

                    // An empty reply still completes the server's blocking Send.
                    toSend = ch.Allocate(toSendSize0);

                    // Return result to stub
                }
                break;

            default:
                // An unknown id means the two sides' FunctionID lists have diverged.
                Ixvera.Proglibs.Dus.Dus.Fatal(
                    "Unsupported method: " + methodId, "DUS", "C:\\agent01\\_work\\5\\b\\Release_Win32\\interfaces\\InterMediates\\shredi.ifcodegen\\generated\\cs2\\shredi\\csharp2\\src\\DeleteReplyStub.cs", 85, "Receive");
                break;
            }
            return toSend;
        }


        /// <summary>
        /// Unlocked, unlike DeleteReplyProxy.IncreaseReferenceCount.
        /// </summary>
        public void IncreaseReferenceCount()
        {
            mReferenceCount++;
        }

        /// <summary>
        /// Returns the remaining count; at zero the connection may drop this stub.
        /// </summary>
        public int DecreaseReferenceCount(int amount)
        {
            mReferenceCount -= amount;
            Ixvera.Proglibs.Dus.Dus.Assert(
                mReferenceCount >= 0,
                "Negative reference count", "DUS", "C:\\agent01\\_work\\5\\b\\Release_Win32\\interfaces\\InterMediates\\shredi.ifcodegen\\generated\\cs2\\shredi\\csharp2\\src\\DeleteReplyStub.cs", 103, "DecreaseReferenceCount");
            return mReferenceCount;
        }

        private void DecreaseReferenceCountLocked(int amount)
        {
            mConnection.DecreaseStubReferenceCount(this, amount, typeof(IDeleteReply));
        }
    }
}
