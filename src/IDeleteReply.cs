using System;


namespace Ixvera.IFace.Shredi
{
    /// <summary>
    /// Callback that receives the outcome of an asynchronous delete request.
    /// </summary>
    public interface IDeleteReply
    {
        void DeleteFilesReply(System.Boolean allDeleted);
    }    // interface IDeleteReply
}    // namespace Ixvera.IFace.Shredi
