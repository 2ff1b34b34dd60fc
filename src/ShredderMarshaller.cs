/*
 * Converts an IShredder to and from a 4-byte stub id. On the client, Encode writes the StubId of
 * the proxy it is given and Decode turns received ids into proxies. On the server, Encode
 * registers the shredder as a stub and writes that stub's id, and Decode maps received ids back to
 * the wrapped object.
 */
namespace Ixvera.IFace.Shredi {
	using System.IO;
	using Ixvera.Proglibs.Ipc2;
	using Ixvera.Proglibs.Dis;
	using Ixvera.Proglibs.Dus;

	public static class ShredderMarshaller {
		public static int SizeOf(IShredder value) {
			return 4;
		}
	
		public static void Encode(BinaryWriter toSend, IShredder shredder, ConnectionHandler ch, IInterfaceBrokers brokers) {
			if (!ch.IsServer) {
				IProxy proxy = shredder as IProxy;
				toSend.Write(proxy.StubId);
				return;
			}
			IStub stub = ch.GetOrCreateStub(shredder, typeof(IShredder), ((key, id, handler) => brokers.Shredi.MakeShredderStub(key, id, handler, brokers, shredder)));
			toSend.Write(stub.Id);
		}
	
		public static IShredder Decode(BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers) {
			IShredder result = null;
			int stubId = data.ReadInt32();
	
			if (!ch.IsServer) {
				result = ch.GetOrCreateProxy(stubId, ((id, handler) => brokers.Shredi.MakeShredderProxy(id, handler, brokers))) as IShredder;
			} else {
				IStub instance = ch.GetStub(stubId);
				result = brokers.Shredi.GetShredderInstance(instance);
			}
			return result;
		}
	}
}
