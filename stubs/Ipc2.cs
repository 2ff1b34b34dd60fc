// Stand-in for the Ixvera.Proglibs.Ipc2 runtime, which is not available here: the wire buffer, the
// proxy and stub contracts and the plain value marshallers, with only the members that src/ calls.
namespace Ixvera.Proglibs.Ipc2 {
	using System.IO;
	using System.Text;

	/// <summary>
	/// One message body: written through Writer when sent, read through Reader when received.
	/// </summary>
	public class ByteStream {
		internal ByteStream(MemoryStream stream) {
			Stream = stream;
			Reader = new BinaryReader(stream);
			Writer = new BinaryWriter(stream);
		}
		internal MemoryStream Stream { get; }
		public BinaryReader Reader { get; }
		public BinaryWriter Writer { get; }
	}

	/// <summary>
	/// Client-side representative of a stub on the peer, known by the peer's stub id.
	/// </summary>
	public interface IProxy {
		int StubId { get; }
		void ReleaseReferences();
		void IncreaseReferenceCount();
	}

	/// <summary>
	/// Serves the calls that arrive for one local instance; Receive returns the reply body.
	/// </summary>
	public interface IStub {
		int Id { get; }
		object Key { get; }
		ByteStream Receive(ByteStream data, ConnectionHandler ch);
		void IncreaseReferenceCount();
		int DecreaseReferenceCount(int amount);
	}

	public static class IntMarshaller {
		public static void Encode(BinaryWriter toSend, int value, ConnectionHandler ch) { toSend.Write(value); }
		public static int Decode(BinaryReader data, ConnectionHandler ch) { return data.ReadInt32(); }
	}

	public static class ByteMarshaller {
		public static void Encode(BinaryWriter toSend, byte value, ConnectionHandler ch) { toSend.Write(value); }
		public static byte Decode(BinaryReader data, ConnectionHandler ch) { return data.ReadByte(); }
	}

	public static class BoolMarshaller {
		public static int SizeOf(bool value) { return 1; }
		public static void Encode(BinaryWriter toSend, bool value, ConnectionHandler ch) { toSend.Write(value); }
		public static bool Decode(BinaryReader data, ConnectionHandler ch) { return data.ReadBoolean(); }
	}

	/// <summary>
	/// A string travels as its 4-byte UTF-8 byte count followed by those bytes.
	/// </summary>
	public static class StringMarshaller {
		public static int SizeOf(string value) { return 4 + Encoding.UTF8.GetByteCount(value); }

		public static void Encode(BinaryWriter toSend, string value, ConnectionHandler ch) {
			byte[] bytes = Encoding.UTF8.GetBytes(value);
			toSend.Write(bytes.Length);
			toSend.Write(bytes);
		}

		public static string Decode(BinaryReader data, ConnectionHandler ch) {
			return Encoding.UTF8.GetString(data.ReadBytes(data.ReadInt32()));
		}
	}
}
