/*
 * Session operations that delete listed files or a whole directory, each in two forms. One form
 * returns a bool directly; the other takes an IDeleteReply, and there is also a call that
 * unregisters the client.
 */
using System;
using System.Collections.Generic;


namespace Ixvera.IFace.Shredi
{
    public interface IServerSession
    {
        bool DeleteFiles( List<string> files, System.Boolean sensitiveData, System.Boolean forceDelete);

        /// <summary>
        /// Returns nothing; the deleteReply object crosses the connection as a stub id via
        /// DeleteReplyMarshaller.
        /// </summary>
        void DeleteFilesRequest( List<string> files, System.Boolean sensitiveData, System.Boolean forceDelete, IDeleteReply deleteReply);
        // ======================================
        // Erase all files in a directory

        bool DeleteAllFilesInDirectory(System.String directory, System.Boolean sensitiveData, System.Boolean forceDelete);

        /// <summary>
        /// Same pattern as DeleteFilesRequest, with one directory string in place of the file list.
        /// </summary>
        void DeleteAllFilesInDirectoryRequest(System.String directory, System.Boolean sensitiveData, System.Boolean forceDelete, IDeleteReply deleteReply);
        // ======================================
        // Unregister client

        void UnregisterClient();
    }    // interface IServerSession
}    // namespace Ixvera.IFace.Shredi
