// Stand-in for the Ixvera.Proglibs.Ipc2 runtime, which is not available here: registers a server
// that listens on TCP, or connects a client to it. The port is IPC2_PORT, else 47011.
namespace Ixvera.Proglibs.Ipc2 {
	using System;
	using System.Collections.Generic;
	using System.Net;
	using System.Net.Sockets;
	using System.Threading;

	public class Connector {
		private const int DEFAULT_PORT = 47011;
		private string mProtocolChksum;
		private TcpListener mListener;
		private readonly List<ConnectionHandler> mConnections = new List<ConnectionHandler>();

		private static int Port {
			get { return int.TryParse(Environment.GetEnvironmentVariable("IPC2_PORT"), out int port) ? port : DEFAULT_PORT; }
		}

		protected void SetProtocolChksum(string chksum) {
			mProtocolChksum = chksum;
		}

		/// <summary>
		/// Listens on loopback, or on every address with allowRemote. Each accepted connection first
		/// gets the instance's stub from stubFactory, as stub id 0.
		/// </summary>
		protected void RegisterServerImpl(string name, bool allowRemote, Type type, object instance,
				Func<object, int, ConnectionHandler, IStub> stubFactory, List<string> abbreviations) {
			var listener = new TcpListener(allowRemote ? IPAddress.Any : IPAddress.Loopback, Port);
			listener.Start();
			mListener = listener;
			new Thread(() => {
				try {
					while (true) {
						var ch = new ConnectionHandler(listener.AcceptTcpClient(), true, abbreviations);
						ch.GetOrCreateStub(instance, type, stubFactory);
						lock (mConnections) {
							mConnections.RemoveAll(closed => !closed.IsConnected);
							mConnections.Add(ch);
						}
						ch.Start();
					}
				} catch (Exception) {
					// The listener was stopped.
				}
			}) { IsBackground = true }.Start();
		}

		/// <summary>
		/// Stops listening and closes every connection the server accepted.
		/// </summary>
		protected void UnregisterServerImpl() {
			mListener?.Stop();
			mListener = null;
			lock (mConnections) {
				mConnections.ForEach(ch => ch.Close());
				mConnections.Clear();
			}
		}

		/// <summary>
		/// A null host means this machine.
		/// </summary>
		protected ConnectionHandler ConnectImpl(string name, string host, List<string> abbreviations) {
			var ch = new ConnectionHandler(new TcpClient(host ?? IPAddress.Loopback.ToString(), Port), false, abbreviations);
			ch.Start();
			return ch;
		}

		protected void DisconnectImpl(ConnectionHandler ch) {
			ch.Close();
		}
	}
}
