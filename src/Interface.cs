/*
 * Factories that build the proxy and stub objects for the shredder, server-session and
 * delete-reply interfaces, plus accessors that unwrap the local object a stub holds. The
 * marshallers and the connector reach these through IInterfaceBrokers.Shredi, so a subclass of
 * InterfaceBroker that overrides the virtual methods changes which proxy or stub types are created
 * on each side of a connection.
 */
namespace Ixvera.IFace.Shredi {
	using Ixvera.Proglibs.Ipc2;
	using Ixvera.Proglibs.Dis;
	using Ixvera.Proglibs.Dus;
	
	public class InterfaceBroker {
		public virtual IProxy MakeShredderProxy(int id, ConnectionHandler ch, IInterfaceBrokers brokers) {
			return new ShredderProxy(id, ch, brokers);
		}
	
		public virtual IStub MakeShredderStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IShredder instance) {
			return new ShredderStub(key, id, ch, brokers, instance);
		}
	
		/// <summary>
		/// The stub must be a ShredderStub, as built by MakeShredderStub; the wrapped
		/// implementation is returned directly.
		/// </summary>
		public virtual IShredder GetShredderInstance(IStub stub) {
			return(stub as ShredderStub).Instance;
		}
	
		public virtual IProxy MakeServerSessionProxy(int id, ConnectionHandler ch, IInterfaceBrokers brokers) {
			return new ServerSessionProxy(id, ch, brokers);
		}
	
		public virtual IStub MakeServerSessionStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IServerSession instance) {
			return new ServerSessionStub(key, id, ch, brokers, instance);
		}
	
		public virtual IServerSession GetServerSessionInstance(IStub stub) {
			return(stub as ServerSessionStub).Instance;
		}
	
		public virtual IProxy MakeDeleteReplyProxy(int id, ConnectionHandler ch, IInterfaceBrokers brokers) {
			return new DeleteReplyProxy(id, ch, brokers);
		}
	
		public virtual IStub MakeDeleteReplyStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IDeleteReply instance) {
			return new DeleteReplyStub(key, id, ch, brokers, instance);
		}
	
		public virtual IDeleteReply GetDeleteReplyInstance(IStub stub) {
			return(stub as DeleteReplyStub).Instance;
		} 
	}
	
	public class InterfaceBrokers : IInterfaceBrokers {
		public InterfaceBrokers() {
			// One broker is created per InterfaceBrokers, and every Shredi lookup returns that
			// same object.
			Shredi = new InterfaceBroker();
		}
		public InterfaceBroker Shredi { get; }
	}
}
