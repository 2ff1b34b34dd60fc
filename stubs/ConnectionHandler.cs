// Stand-in for the Ixvera.Proglibs.Ipc2 runtime, which is not available here: one TCP connection
// with its own stub and proxy tables. A frame is call id (4), reply flag (1), body length (4) and
// body; a request body starts with the stub id it is for. Each side reads on its own thread and
// serves each request off that thread, so calls can run both ways at once.
namespace Ixvera.Proglibs.Ipc2 {
	using System;
	using System.Buffers.Binary;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Net.Sockets;
	using System.Threading;
	using System.Threading.Tasks;

	public class ConnectionHandler {
		private readonly TcpClient mClient;
		private readonly NetworkStream mStream;
		private readonly List<string> mAbbreviations;
		private readonly Dictionary<int, IStub> mStubs = new Dictionary<int, IStub>();
		private readonly Dictionary<(object, Type), IStub> mStubsByKey = new Dictionary<(object, Type), IStub>();
		private readonly Dictionary<int, IProxy> mProxies = new Dictionary<int, IProxy>();
		private readonly Dictionary<int, TaskCompletionSource<byte[]>> mWaiting = new Dictionary<int, TaskCompletionSource<byte[]>>();
		private int mNextStubId;
		private int mNextCallId;
		private volatile bool mConnected = true;

		internal ConnectionHandler(TcpClient client, bool isServer, List<string> abbreviations) {
			mClient = client;
			mClient.NoDelay = true;
			mStream = client.GetStream();
			IsServer = isServer;
			mAbbreviations = abbreviations;
		}

		public bool IsServer { get; }
		public bool IsConnected => mConnected;

		public byte GetModuleId(string abbreviation) {
			return (byte)mAbbreviations.IndexOf(abbreviation);
		}

		public ByteStream Allocate(int size) {
			return new ByteStream(new MemoryStream(size));
		}

		public void Free(ByteStream data) {
			data?.Stream.Dispose();
		}

		/// <summary>
		/// Sends a request; with waitForReply, blocks until the peer's reply body arrives. Returns
		/// null once the connection is lost or closed.
		/// </summary>
		public ByteStream Send(ByteStream data, bool waitForReply) {
			var reply = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
			int callId = Interlocked.Increment(ref mNextCallId);
			lock (mWaiting) {
				if (!mConnected) {
					return null;
				}
				if (waitForReply) {
					mWaiting[callId] = reply;
				}
			}
			Write(callId, false, data.Stream.ToArray());
			byte[] body = waitForReply ? reply.Task.Result : null;
			return body == null ? null : new ByteStream(new MemoryStream(body));
		}

		public IStub GetOrCreateStub(object key, Type type, Func<object, int, ConnectionHandler, IStub> factory) {
			lock (this) {
				if (mStubsByKey.TryGetValue((key, type), out IStub stub)) {
					stub.IncreaseReferenceCount();
					return stub;
				}
				stub = factory(key, mNextStubId++, this);
				mStubsByKey[(key, type)] = stub;
				mStubs[stub.Id] = stub;
				return stub;
			}
		}

		public IStub GetStub(int id) {
			lock (this) {
				mStubs.TryGetValue(id, out IStub stub);
				return stub;
			}
		}

		/// <summary>
		/// Drops the stub once its count reaches 0, so the same instance later gets a new id.
		/// </summary>
		public void DecreaseStubReferenceCount(IStub stub, int amount, Type type) {
			lock (this) {
				if (stub.DecreaseReferenceCount(amount) == 0) {
					mStubsByKey.Remove((stub.Key, type));
					mStubs.Remove(stub.Id);
				}
			}
		}

		public IProxy GetOrCreateProxy(int stubId, Func<int, ConnectionHandler, IProxy> factory) {
			lock (this) {
				if (mProxies.TryGetValue(stubId, out IProxy proxy)) {
					proxy.IncreaseReferenceCount();
					return proxy;
				}
				proxy = factory(stubId, this);
				mProxies[stubId] = proxy;
				return proxy;
			}
		}

		public void RemoveProxy(int stubId) {
			lock (this) {
				mProxies.Remove(stubId);
			}
		}

		internal void Start() {
			new Thread(ReadLoop) { IsBackground = true }.Start();
		}

		/// <summary>
		/// Closes the connection and hands null to every Send still waiting.
		/// </summary>
		internal void Close() {
			List<TaskCompletionSource<byte[]>> waiting;
			lock (mWaiting) {
				if (!mConnected) {
					return;
				}
				mConnected = false;
				waiting = mWaiting.Values.ToList();
				mWaiting.Clear();
			}
			mClient.Close();
			foreach (var reply in waiting) {
				reply.TrySetResult(null);
			}
		}

		private void ReadLoop() {
			try {
				var reader = new BinaryReader(mStream);
				while (true) {
					int callId = reader.ReadInt32();
					bool isReply = reader.ReadBoolean();
					byte[] body = new byte[reader.ReadInt32()];
					mStream.ReadExactly(body);
					if (!isReply) {
						ThreadPool.QueueUserWorkItem(_ => Serve(callId, body));
						continue;
					}
					TaskCompletionSource<byte[]> reply;
					lock (mWaiting) {
						mWaiting.Remove(callId, out reply);
					}
					reply?.TrySetResult(body);
				}
			} catch (Exception) {
				// The peer closed the connection or sent a broken frame.
			}
			Close();
		}

		/// <summary>
		/// Hands a request to its stub; a stub that fails or gives no reply closes the connection.
		/// </summary>
		private void Serve(int callId, byte[] body) {
			try {
				var data = new ByteStream(new MemoryStream(body));
				IStub stub = GetStub(IntMarshaller.Decode(data.Reader, this));
				ByteStream result = stub.Receive(data, this);
				Write(callId, true, result.Stream.ToArray());
			} catch (Exception e) {
				Console.Error.WriteLine("Ipc2: call failed, closing the connection: " + e.Message);
				Close();
			}
		}

		private void Write(int callId, bool isReply, byte[] body) {
			byte[] frame = new byte[9 + body.Length];
			BinaryPrimitives.WriteInt32LittleEndian(frame, callId);
			frame[4] = (byte)(isReply ? 1 : 0);
			BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(5), body.Length);
			body.CopyTo(frame, 9);
			try {
				lock (mStream) {
					mStream.Write(frame);
				}
			} catch (Exception) {
				Close();
			}
		}
	}
}
