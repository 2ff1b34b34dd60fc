namespace Ixvera.IFace.Shredi {
	using System;
	using Ixvera.Proglibs.Ipc2;
	using Ixvera.Proglibs.Dis;
	using Ixvera.Proglibs.Dus;

	internal class ShredderProxy : IShredder, IProxy {
		public int StubId { get; }
		private bool mDisposed ;
		/// <summary>
		/// Starts at 1 and is sent in full on release. For example, one IncreaseReferenceCount call
		/// means the server is told to drop 2.
		/// </summary>
		private int mReferenceCount = 1;
		private ConnectionHandler mConnectionHandler;
		private readonly IInterfaceBrokers mBrokers;
		private byte mModuleId;
	
		internal ShredderProxy(int stubId, ConnectionHandler connectionHandler, IInterfaceBrokers brokers) {
			StubId = stubId;
			mConnectionHandler = connectionHandler;
			mBrokers = brokers;
			mModuleId = mConnectionHandler.GetModuleId("shredi");
		}
	
		~ShredderProxy() {
			try {
				if (!mDisposed) {
					ReleaseReferences();
				}
			} catch (Exception) {
				return;
			}
		}
	
		public void ReleaseReferences() {
			mDisposed = true;
			if (mConnectionHandler.IsConnected) {
				// 13 bytes: stub id 4, module id 1, method id 4, count 4.
				var byteStream = mConnectionHandler.Allocate(13);
				IntMarshaller.Encode(byteStream.Writer, StubId, mConnectionHandler);
				ByteMarshaller.Encode(byteStream.Writer, mModuleId, mConnectionHandler);
				IntMarshaller.Encode(byteStream.Writer, (int)FunctionID.SHREDDER__REMOVE_REF, mConnectionHandler);
				IntMarshaller.Encode(byteStream.Writer, mReferenceCount, mConnectionHandler);
				var response = mConnectionHandler.Send(byteStream, true);
				mConnectionHandler.Free(response);
			}
			mConnectionHandler.RemoveProxy(StubId);
		}
	
		public void IncreaseReferenceCount() {
			lock (this) {
				mReferenceCount++;
			}
		}
	
		/// <summary>
		/// ShredderConnector.Disconnect uses this to find the connection to close.
		/// </summary>
		public ConnectionHandler GetConnectionHandler() {
			return mConnectionHandler;
		}
		public IServerSession RegisterClient(string name) {
			int bufferSize = 4 + 1 + 4;
			bufferSize += StringMarshaller.SizeOf(name);
			ByteStream toSend = mConnectionHandler.Allocate(bufferSize);
			IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
			ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
			IntMarshaller.Encode(toSend.Writer, (int)FunctionID.SHREDDER_REGISTER_CLIENT, mConnectionHandler);
			{
				StringMarshaller.Encode(toSend.Writer, name, mConnectionHandler);
			}
			var received = mConnectionHandler.Send(toSend, true);
			// A null reply means the connection was lost before the session id arrived.
			Dus.Assert(received != null, "The connection was lost unexpectedly during method call but 'Shredder.RegisterClient' has a return value or out params!");

			IServerSession result = ServerSessionMarshaller.Decode(received.Reader, mConnectionHandler, mBrokers);
			mConnectionHandler.Free(received);
			// Prevents this proxy from being finalized, and so from sending remove-ref, until the
			// reply has been decoded.
			GC.KeepAlive(this);
			return result;
		}
	}
}
