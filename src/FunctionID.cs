/*
 * Numbers the remote methods from 0 in declaration order. The value is sent as an Int32 and cast
 * back on arrival, so inserting or reordering entries changes the numbers both ends rely on.
 */
namespace Ixvera.IFace.Shredi
{
    public enum FunctionID
    {
        /* Shredder */
        SHREDDER__CONNECT,
        SHREDDER__REMOVE_REF,
        SHREDDER_REGISTER_CLIENT,

        /* ServerSession */
        SERVERSESSION__REMOVE_REF,
        SERVERSESSION_DELETE_FILES,
        SERVERSESSION_DELETE_FILES_REQUEST,
        SERVERSESSION_DELETE_ALL_FILES_IN_DIRECTORY,
        SERVERSESSION_DELETE_ALL_FILES_IN_DIRECTORY_REQUEST,
        SERVERSESSION_UNREGISTER_CLIENT,

        /* DeleteReply */
        DELETEREPLY__REMOVE_REF,
        DELETEREPLY_DELETE_FILES_REPLY
    }
}
