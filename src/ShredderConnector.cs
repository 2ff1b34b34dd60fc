/*
 * Static entry points for both sides of the shredder link. A server calls RegisterServer with its
 * IShredder, optionally allowing remote clients. A client calls Connect, which opens a connection,
 * sends a connect message and gets back a proxy for the server's shredder together with the
 * server's version string. Overloads without a brokers argument use a fresh InterfaceBrokers, and
 * overloads without allowRemote pass false.
 */
namespace Ixvera.IFace.Shredi {
	using System;
	using System.Collections.Generic;
	using Ixvera.Proglibs.Ipc2;
	using Ixvera.Proglibs.Dis;
	using Ixvera.Proglibs.Dus;

	public class ShredderConnector : Connector {
		private const string CLIENT_VERSION = "3.1.0";
		/// <summary>
		/// A single shared connector is used by every static method here, so all registrations and
		/// connections go through the same Connector state.
		/// </summary>
		private static ShredderConnector sInstance = new ShredderConnector();
		public static void RegisterServer(IShredder instance) {
			RegisterServerUsingBrokers(instance, false, new InterfaceBrokers());
		}
	
		public static void RegisterServer(IShredder instance, bool allowRemote) {
			RegisterServerUsingBrokers(instance, allowRemote, new InterfaceBrokers());
		}
	
		public static void RegisterServerUsingBrokers(IShredder instance, IInterfaceBrokers brokers) {
			RegisterServerUsingBrokers(instance, false, brokers);
		}
	
		public static void RegisterServerUsingBrokers(IShredder instance, bool allowRemote, IInterfaceBrokers brokers) {
			// The protocol checksum is set on every registration, before RegisterServerImpl is
			// called.
			sInstance.SetProtocolChksum("B77324E71D12381CF7D6A71786EBFBC6");
			List<string> abbreviations = new List<string>();
			abbreviations.Add("shredi");
			// The stub factory captures the given instance, so every shredder stub built for this
			// registration wraps that same object.
			sInstance.RegisterServerImpl("SHREDI", allowRemote, typeof(IShredder), instance,
				(key, id, ch) => brokers.Shredi.MakeShredderStub(key, id, ch, brokers, instance), abbreviations);
		}
	
		public static void UnregisterServer() {
			sInstance.UnregisterServerImpl();
		}
	
		public static IShredder Connect() {
			return ConnectUsingBrokers(null, new InterfaceBrokers());
		}
	
		public static IShredder Connect(string host) {
			return ConnectUsingBrokers(host, new InterfaceBrokers());
		}
	
		public static IShredder ConnectUsingBrokers(IInterfaceBrokers brokers) {
			return ConnectUsingBrokers(null, brokers);
		}
	
		public static IShredder ConnectUsingBrokers(string host, IInterfaceBrokers brokers) {
			List<string> abbreviations = new List<string>();
			abbreviations.Add("shredi");
			var handler = sInstance.ConnectImpl("SHREDI", host, abbreviations);
			// Connect header: 4-byte stub id, 1-byte module id, 4-byte method id; the ids are zero
			// because no stub id is known yet.
			var connectData = handler.Allocate(4 + 1 + 4);
			IntMarshaller.Encode(connectData.Writer, 0, handler);
			ByteMarshaller.Encode(connectData.Writer, 0, handler);
			IntMarshaller.Encode(connectData.Writer, (int)FunctionID.SHREDDER__CONNECT, handler);
			var serverInfo = handler.Send(connectData, true);
			// The reply is read in the order ShredderStub writes it: first the shredder's stub id,
			// which is decoded into a proxy, then the server version string.
			IShredder result = ShredderMarshaller.Decode(serverInfo.Reader, handler, brokers);
			System.String serverVersion = StringMarshaller.Decode(serverInfo.Reader, handler);
			handler.Free(serverInfo);
			// The version check runs after the reply buffer is freed. A mismatch fails the
			// assertion instead of returning the proxy silently.
			Dus.Assert(serverVersion == CLIENT_VERSION, "Server version differs from client version (" + serverVersion + " != " + CLIENT_VERSION + ")");
			return result;
		}
	
		public static void Disconnect(IShredder connectorProxy) {
			// Works only with proxies returned by Connect, because the cast to ShredderProxy is
			// needed to reach the connection handler.
			sInstance.DisconnectImpl((connectorProxy as ShredderProxy).GetConnectionHandler());
		}
	}
}
