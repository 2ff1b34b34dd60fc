using Ixvera.Proglibs.Ipc2;
using System;

namespace Ixvera.IFace.Shredi
{
    /// <summary>
    /// Server-side dispatcher for IServerSession calls: decodes a request, invokes Instance and
    /// encodes the reply. The reference count starts at 1 for the reference that created the stub.
    /// </summary>
    internal class ServerSessionStub : IStub
    {
        private readonly byte mModuleId;
        private readonly ConnectionHandler mConnection;
        private readonly IInterfaceBrokers mBrokers;
        private int mReferenceCount = 1;

        internal ServerSessionStub(Object key, int id, ConnectionHandler ch,
                                IInterfaceBrokers brokers, IServerSession instance)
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
        internal IServerSession Instance { get; private set; }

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
            // Stays null only when the method id is unknown, in which case Fatal has been called
            // and null is returned.
            ByteStream toSend = null;

            // Extract module id
            ByteMarshaller.Decode(data.Reader, ch);
            // Extract method id
            int methodId = IntMarshaller.Decode(data.Reader, ch);
            // The wire carries the enum's ordinal, so reordering or inserting FunctionID members
            // breaks compatibility with the peer.
            FunctionID funcId = (FunctionID)methodId;

            switch(funcId)
            {
            // Releases remote references; the peer sends its whole accumulated count in one
            // message.
            case FunctionID.SERVERSESSION__REMOVE_REF:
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

            // Synchronous delete: arguments must be read in the order the client wrote them,
            // namely files, sensitiveData, forceDelete.
            case FunctionID.SERVERSESSION_DELETE_FILES:
                {
                    // Extract parameters to s1
                    System.Collections.Generic.List<string> files = FilesMarshaller.Decode(data.Reader, ch, mBrokers);
                    System.Boolean sensitiveData = BoolMarshaller.Decode(data.Reader, ch);
                    System.Boolean forceDelete = BoolMarshaller.Decode(data.Reader, ch);

                    // Data fully used
                    ch.Free(data);

                    // Call implementation
                    System.Boolean rv = Instance.DeleteFiles(files, sensitiveData, forceDelete);

                    // Marshal returning parameters
                    int toSendSize0 = 0;
                    // The reply size is computed before allocating so the buffer exactly fits the
                    // encoded result.
                    toSendSize0 += BoolMarshaller.SizeOf(rv);

                    toSend = ch.Allocate(toSendSize0);
                    BoolMarshaller.Encode(toSend.Writer, rv, ch);

                    // Return result to stub
                }
                break;

            // Asynchronous variant: the result goes back through deleteReply, so the immediate
            // reply is an empty buffer.
            case FunctionID.SERVERSESSION_DELETE_FILES_REQUEST:
                {
                    // Extract parameters to s1
                    System.Collections.Generic.List<string> files = FilesMarshaller.Decode(data.Reader, ch, mBrokers);
                    System.Boolean sensitiveData = BoolMarshaller.Decode(data.Reader, ch);
                    System.Boolean forceDelete = BoolMarshaller.Decode(data.Reader, ch);
                    // The callback arrives as a stub id and is decoded into a proxy that calls
                    // back to the client.
                    IDeleteReply deleteReply = DeleteReplyMarshaller.Decode(data.Reader, ch, mBrokers);

                    // Data fully used
                    ch.Free(data);

                    // Call implementation
                    Instance.DeleteFilesRequest(files, sensitiveData, forceDelete, deleteReply);

                    // Marshal returning parameters
                    /* void return */

                    int toSendSize0 = 0;

                    toSend = ch.Allocate(toSendSize0);

                    // Return result to stub
                }
                break;

            // Same wire layout as DeleteFiles, except that a single directory string replaces the
            // file list.
            case FunctionID.SERVERSESSION_DELETE_ALL_FILES_IN_DIRECTORY:
                {
                    // Extract parameters to s1
                    System.String directory = StringMarshaller.Decode(data.Reader, ch);
                    System.Boolean sensitiveData = BoolMarshaller.Decode(data.Reader, ch);
                    System.Boolean forceDelete = BoolMarshaller.Decode(data.Reader, ch);

                    // Data fully used
                    ch.Free(data);

                    // Call implementation
                    System.Boolean rv = Instance.DeleteAllFilesInDirectory(directory, sensitiveData, forceDelete);

                    // Marshal returning parameters
                    int toSendSize0 = 0;
                    toSendSize0 += BoolMarshaller.SizeOf(rv);

                    toSend = ch.Allocate(toSendSize0);
                    BoolMarshaller.Encode(toSend.Writer, rv, ch);

                    // Return result to stub
                }
                break;

            // Asynchronous directory delete; completion is reported through the decoded
            // deleteReply.
            case FunctionID.SERVERSESSION_DELETE_ALL_FILES_IN_DIRECTORY_REQUEST:
                {
                    // Extract parameters to s1
                    System.String directory = StringMarshaller.Decode(data.Reader, ch);
                    System.Boolean sensitiveData = BoolMarshaller.Decode(data.Reader, ch);
                    System.Boolean forceDelete = BoolMarshaller.Decode(data.Reader, ch);
                    IDeleteReply deleteReply = DeleteReplyMarshaller.Decode(data.Reader, ch, mBrokers);

                    // Data fully used
                    ch.Free(data);

                    // Call implementation
                    Instance.DeleteAllFilesInDirectoryRequest(directory, sensitiveData, forceDelete, deleteReply);

                    // Marshal returning parameters
                    /* void return */

                    int toSendSize0 = 0;

                    toSend = ch.Allocate(toSendSize0);

                    // Return result to stub
                }
                break;

            // Takes no arguments, so the input buffer is freed straight away.
            case FunctionID.SERVERSESSION_UNREGISTER_CLIENT:
                {
                    // Extract parameters to s1
                    // No parameters

                    // Data fully used
                    ch.Free(data);

                    // Call implementation
                    Instance.UnregisterClient();

                    // Marshal returning parameters
                    /* void return */

                    int toSendSize0 = 0;

                    toSend = ch.Allocate(toSendSize0);

                    // Return result to stub
                }
                break;

            default:
                // An unknown method id means the two sides disagree on FunctionID, which is
                // treated as fatal.
                Ixvera.Proglibs.Dus.Dus.Fatal(
                    "Unsupported method: " + methodId, "DUS", "C:\\agent01\\_work\\5\\b\\Release_Win32\\interfaces\\InterMediates\\shredi.ifcodegen\\generated\\cs2\\shredi\\csharp2\\src\\ServerSessionStub.cs", 164, "Receive");
                break;
            }
            return toSend;
        }


        /// <summary>
        /// Not locked here; callers go through the connection handler for serialisation.
        /// </summary>
        public void IncreaseReferenceCount()
        {
            mReferenceCount++;
        }

        /// <summary>
        /// Returns the remaining count so the caller can drop the stub when it reaches zero.
        /// Example: count 3, amount 3 gives 0.
        /// </summary>
        public int DecreaseReferenceCount(int amount)
        {
            mReferenceCount -= amount;
            Ixvera.Proglibs.Dus.Dus.Assert(
                mReferenceCount >= 0,
                "Negative reference count", "DUS", "C:\\agent01\\_work\\5\\b\\Release_Win32\\interfaces\\InterMediates\\shredi.ifcodegen\\generated\\cs2\\shredi\\csharp2\\src\\ServerSessionStub.cs", 182, "DecreaseReferenceCount");
            return mReferenceCount;
        }

        /// <summary>
        /// Routes through the connection so the handler can apply its lock and remove the stub at
        /// zero.
        /// </summary>
        private void DecreaseReferenceCountLocked(int amount)
        {
            mConnection.DecreaseStubReferenceCount(this, amount, typeof(IServerSession));
        }
    }
}
