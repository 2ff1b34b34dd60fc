/*
 * Gives marshallers and stubs the broker for Shredi proxies and stubs.
 */
using Ixvera.Proglibs.Ipc2;


namespace Ixvera.IFace.Shredi
{
    public interface IInterfaceBrokers
    {
        InterfaceBroker Shredi { get; }

    }    // interface IInterfaceBrokers
}    // namespace Ixvera.IFace.Shredi
