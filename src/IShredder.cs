using System;


namespace Ixvera.IFace.Shredi
{
    /// <summary>
    /// Entry point: a client registers by name to obtain its session.
    /// </summary>
    public interface IShredder
    {
        /* Method to request a session */
        IServerSession RegisterClient(System.String name);
    }    // interface IShredder
}    // namespace Ixvera.IFace.Shredi
