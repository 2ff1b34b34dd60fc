/*
 * Converts an IServerSession to and from a 4-byte stub id on the wire. On the client side, Encode
 * writes the id of the proxy it is given and Decode turns a received id into a proxy. On the
 * server side, Encode registers the session object as a stub and writes that stub's id, and Decode
 * maps an id back to the object the stub wraps.
 */
namespace Ixvera.IFace.Shredi {
	using System.IO;
	using Ixvera.Proglibs.Ipc2;

	public static class ServerSessionMarshaller {
		public static int SizeOf(IServerSession value) {
			return 4;
		}
	
		public static void Encode(BinaryWriter toSend, IServerSession serverSession, ConnectionHandler ch, IInterfaceBrokers brokers) {
			if (!ch.IsServer) {
				IProxy proxy = serverSession as IProxy;
				toSend.Write(proxy.StubId);
				return;
			}
			IStub stub = ch.GetOrCreateStub(serverSession, typeof(IServerSession), ((key, id, handler) => brokers.Shredi.MakeServerSessionStub(key, id, handler, brokers, serverSession)));
			toSend.Write(stub.Id);
		}
	
		public static IServerSession Decode(BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers) {
			IServerSession result = null;
			int stubId = data.ReadInt32();
	
			if (!ch.IsServer) {
				result = ch.GetOrCreateProxy(stubId, ((id, handler) => brokers.Shredi.MakeServerSessionProxy(id, handler, brokers))) as IServerSession;
			} else {
				IStub instance = ch.GetStub(stubId);
				result = brokers.Shredi.GetServerSessionInstance(instance);
			}
			return result;
		}
	}
}
