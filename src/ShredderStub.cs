/*
 * Server-side dispatcher for calls on a registered IShredder. Receive reads the method id and
 * handles the connect handshake, remove-ref and RegisterClient, each time returning a newly
 * allocated reply buffer. In each handled case the incoming buffer is freed once its arguments
 * have been read. The stub keeps its own reference count, and remove-ref lowers it through the
 * connection handler.
 */
namespace Ixvera.IFace.Shredi {
	using System;
	using Ixvera.Proglibs.Ipc2;
	using Ixvera.Proglibs.Dis;
	using Ixvera.Proglibs.Dus;

	internal class ShredderStub : IStub {
		private const string SERVER_VERSION = "3.1.0";
		internal IShredder Instance { get; }
		internal ShredderStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IShredder instance) {
			mModuleId = ch.GetModuleId("shredi");
			Key = key;
			Id = id;
			mConnection = ch;
			mBrokers = brokers;
			Instance = instance;
		}
		public int Id { get; }
		public object Key { get; }
	
		public bool LogCall(int methodId) { return true; }
		public ByteStream Receive(ByteStream data, ConnectionHandler ch) {
			ByteStream result = null;
			// This byte is the module id. It is read only to move the reader on to the method id.
			ByteMarshaller.Decode(data.Reader, ch);
			int methodId = IntMarshaller.Decode(data.Reader, ch);
			FunctionID functionId = (FunctionID)methodId;
			switch (functionId) {
				case FunctionID.SHREDDER__CONNECT: {
					int bufferSize = 0;
					bufferSize += ShredderMarshaller.SizeOf(Instance);
					bufferSize += StringMarshaller.SizeOf(SERVER_VERSION);
					// The reply holds the shredder's 4-byte id followed by the version string, in
					// the order ConnectUsingBrokers reads them.
					result = ch.Allocate(bufferSize);
					ch.Free(data);
					ShredderMarshaller.Encode(result.Writer, Instance, ch, mBrokers);
					StringMarshaller.Encode(result.Writer, SERVER_VERSION, ch);
				} break;
				case FunctionID.SHREDDER__REMOVE_REF: {
					// The amount has to be read before data is freed below.
					int amount = IntMarshaller.Decode(data.Reader, ch);
					DecreaseReferenceCountLocked(amount);
					result = ch.Allocate(0);
					ch.Free(data);
				} break;
				case FunctionID.SHREDDER_REGISTER_CLIENT: {
					System.String name = StringMarshaller.Decode(data.Reader, ch);
					// The request buffer is freed before the implementation is called. The
					// returned session is then encoded as a server-side stub id.
					ch.Free(data);
					IServerSession session = Instance.RegisterClient(name);
					int bufferSize = 0;
					bufferSize += ServerSessionMarshaller.SizeOf(session);
					result = ch.Allocate(bufferSize);
					ServerSessionMarshaller.Encode(result.Writer, session, ch, mBrokers);
				} break;
				default:
					Dus.Fatal("Unsupported method: " + methodId);
					break;
			}
			return result;
		}
	
		public void IncreaseReferenceCount() { mReferenceCount++; }
	
		public int DecreaseReferenceCount(int amount) {
			mReferenceCount -= amount;
			// The count goes negative when more references are released than were counted, for
			// example when a count of 1 receives an amount of 2.
			Dus.Assert(mReferenceCount >= 0, "Negative reference count");
			return mReferenceCount;
		}
	
		private void DecreaseReferenceCountLocked(int amount) {
			mConnection.DecreaseStubReferenceCount(this, amount, typeof(IShredder));
		}
	
		private int mReferenceCount = 1;
		private readonly byte mModuleId ;
		private readonly ConnectionHandler mConnection;
		private readonly IInterfaceBrokers mBrokers;
	}
}
