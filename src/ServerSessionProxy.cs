namespace Ixvera.IFace.Shredi {
	using System;
	using System.Collections.Generic;
	using Ixvera.Proglibs.Ipc2;
	using Ixvera.Proglibs.Dis;
	using Ixvera.Proglibs.Dus;

	internal class ServerSessionProxy : IServerSession, IProxy {
		public int StubId { get; }
		/// <summary>
		/// Set before the remove-ref message is sent, so the finalizer does not release the proxy a
		/// second time.
		/// </summary>
		private bool mDisposed ;
		/// <summary>
		/// Starts at 1 for the reference that created the proxy. ReleaseReferences sends the whole
		/// count, so after two IncreaseReferenceCount calls the server is told to drop 3.
		/// </summary>
		private int mReferenceCount = 1;
		private ConnectionHandler mConnectionHandler;
		private readonly IInterfaceBrokers mBrokers;
		/// <summary>
		/// Looked up once for the "shredi" abbreviation and written as the second header field of
		/// every outgoing message.
		/// </summary>
		private byte mModuleId;
	
		internal ServerSessionProxy(int stubId, ConnectionHandler connectionHandler, IInterfaceBrokers brokers) {
			StubId = stubId;
			mConnectionHandler = connectionHandler;
			mBrokers = brokers;
			mModuleId = mConnectionHandler.GetModuleId("shredi");
		}
	
		~ServerSessionProxy() {
			// Exceptions are swallowed because an exception escaping a finalizer on the finalizer
			// thread would end the process.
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
			// When the handler is disconnected no message is sent, but the proxy is still removed
			// from the handler below.
			if (mConnectionHandler.IsConnected) {
				// Same 13-byte layout as ShredderProxy.
				var byteStream = mConnectionHandler.Allocate(13);
				IntMarshaller.Encode(byteStream.Writer, StubId, mConnectionHandler);
				ByteMarshaller.Encode(byteStream.Writer, mModuleId, mConnectionHandler);
				IntMarshaller.Encode(byteStream.Writer, (int)FunctionID.SERVERSESSION__REMOVE_REF, mConnectionHandler);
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
		public bool DeleteFiles(List<string> files, bool sensitiveData, bool forceDelete) {
			// The buffer holds 9 header bytes plus each argument's encoded size. The Encode calls
			// below write the arguments in this order, and the receiving side must decode them in
			// the same order.
			int bufferSize = 4 + 1 + 4;
			bufferSize += FilesMarshaller.SizeOf(files);
			bufferSize += BoolMarshaller.SizeOf(sensitiveData);
			bufferSize += BoolMarshaller.SizeOf(forceDelete);
			ByteStream toSend = mConnectionHandler.Allocate(bufferSize);
			IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
			ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
			IntMarshaller.Encode(toSend.Writer, (int)FunctionID.SERVERSESSION_DELETE_FILES, mConnectionHandler);
			{
				FilesMarshaller.Encode(toSend.Writer, files, mConnectionHandler, mBrokers);
				BoolMarshaller.Encode(toSend.Writer, sensitiveData, mConnectionHandler);
				BoolMarshaller.Encode(toSend.Writer, forceDelete, mConnectionHandler);
			}
			var received = mConnectionHandler.Send(toSend, true);
			// A null reply means the connection dropped. Because this call returns a value, the
			// null is checked by assertion before the reply is read.
			Dus.Assert(received != null, "The connection was lost unexpectedly during method call but 'ServerSession.DeleteFiles' has a return value or out params!");

			Boolean result = BoolMarshaller.Decode(received.Reader, mConnectionHandler);
			mConnectionHandler.Free(received);
			// Keeps this proxy reachable until the reply has been decoded, so its finalizer cannot
			// send remove-ref while the call still depends on StubId.
			GC.KeepAlive(this);
			return result;
		}
		public void DeleteFilesRequest(List<string> files, bool sensitiveData, bool forceDelete, IDeleteReply deleteReply) {
			int bufferSize = 4 + 1 + 4;
			bufferSize += FilesMarshaller.SizeOf(files);
			bufferSize += BoolMarshaller.SizeOf(sensitiveData);
			bufferSize += BoolMarshaller.SizeOf(forceDelete);
			// Unlike DeleteFiles, the reply object is also sized here and encoded after the two
			// flags.
			bufferSize += DeleteReplyMarshaller.SizeOf(deleteReply);
			ByteStream toSend = mConnectionHandler.Allocate(bufferSize);
			IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
			ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
			IntMarshaller.Encode(toSend.Writer, (int)FunctionID.SERVERSESSION_DELETE_FILES_REQUEST, mConnectionHandler);
			{
				FilesMarshaller.Encode(toSend.Writer, files, mConnectionHandler, mBrokers);
				BoolMarshaller.Encode(toSend.Writer, sensitiveData, mConnectionHandler);
				BoolMarshaller.Encode(toSend.Writer, forceDelete, mConnectionHandler);
				DeleteReplyMarshaller.Encode(toSend.Writer, deleteReply, mConnectionHandler, mBrokers);
			}
			var received = mConnectionHandler.Send(toSend, true);

			// The reply buffer is freed without being read, because this method has no return
			// value.
			mConnectionHandler.Free(received);
			// Keeps deleteReply alive until Send returns, so it cannot be collected while its
			// encoded reference is in flight.
			GC.KeepAlive(deleteReply);
			GC.KeepAlive(this);
		}
		public bool DeleteAllFilesInDirectory(string directory, bool sensitiveData, bool forceDelete) {
			// Same layout as DeleteFiles, with a single directory string in place of the file
			// list.
			int bufferSize = 4 + 1 + 4;
			bufferSize += StringMarshaller.SizeOf(directory);
			bufferSize += BoolMarshaller.SizeOf(sensitiveData);
			bufferSize += BoolMarshaller.SizeOf(forceDelete);
			ByteStream toSend = mConnectionHandler.Allocate(bufferSize);
			IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
			ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
			IntMarshaller.Encode(toSend.Writer, (int)FunctionID.SERVERSESSION_DELETE_ALL_FILES_IN_DIRECTORY, mConnectionHandler);
			{
				StringMarshaller.Encode(toSend.Writer, directory, mConnectionHandler);
				BoolMarshaller.Encode(toSend.Writer, sensitiveData, mConnectionHandler);
				BoolMarshaller.Encode(toSend.Writer, forceDelete, mConnectionHandler);
			}
			var received = mConnectionHandler.Send(toSend, true);
			Dus.Assert(received != null, "The connection was lost unexpectedly during method call but 'ServerSession.DeleteAllFilesInDirectory' has a return value or out params!");

			Boolean result = BoolMarshaller.Decode(received.Reader, mConnectionHandler);
			mConnectionHandler.Free(received);
			GC.KeepAlive(this);
			return result;
		}
		public void DeleteAllFilesInDirectoryRequest(string directory, bool sensitiveData, bool forceDelete, IDeleteReply deleteReply) {
			// Mirrors DeleteFilesRequest, with the directory string in place of the file list.
			int bufferSize = 4 + 1 + 4;
			bufferSize += StringMarshaller.SizeOf(directory);
			bufferSize += BoolMarshaller.SizeOf(sensitiveData);
			bufferSize += BoolMarshaller.SizeOf(forceDelete);
			bufferSize += DeleteReplyMarshaller.SizeOf(deleteReply);
			ByteStream toSend = mConnectionHandler.Allocate(bufferSize);
			IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
			ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
			IntMarshaller.Encode(toSend.Writer, (int)FunctionID.SERVERSESSION_DELETE_ALL_FILES_IN_DIRECTORY_REQUEST, mConnectionHandler);
			{
				StringMarshaller.Encode(toSend.Writer, directory, mConnectionHandler);
				BoolMarshaller.Encode(toSend.Writer, sensitiveData, mConnectionHandler);
				BoolMarshaller.Encode(toSend.Writer, forceDelete, mConnectionHandler);
				DeleteReplyMarshaller.Encode(toSend.Writer, deleteReply, mConnectionHandler, mBrokers);
			}
			var received = mConnectionHandler.Send(toSend, true);

			mConnectionHandler.Free(received);
			GC.KeepAlive(deleteReply);
			GC.KeepAlive(this);
		}
		public void UnregisterClient() {
			// Header only: 9 bytes and no arguments.
			int bufferSize = 4 + 1 + 4;
			ByteStream toSend = mConnectionHandler.Allocate(bufferSize);
			IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
			ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
			IntMarshaller.Encode(toSend.Writer, (int)FunctionID.SERVERSESSION_UNREGISTER_CLIENT, mConnectionHandler);
			var received = mConnectionHandler.Send(toSend, true);

			mConnectionHandler.Free(received);
			GC.KeepAlive(this);
		}
	}
}
