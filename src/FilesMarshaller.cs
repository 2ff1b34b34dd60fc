/*
 * Writes a list of strings as an Int32 count followed by each string in StringMarshaller form, and
 * reads it back the same way. SizeOf gives the byte length Encode will produce. Decode rejects a
 * negative count.
 */
using Ixvera.Proglibs.Ipc2;
using System.Collections.Generic;
using System.IO;

namespace Ixvera.IFace.Shredi
{
    public static class FilesMarshaller
    {
        public static int SizeOf(List<string> value)
        {
            // 4 bytes for the count plus each string's own size; an empty list gives 4.
            int size = 4;
            foreach(string str in value)
            {
                size += StringMarshaller.SizeOf(str);
            }
            return size;
        }

        public static void Encode(BinaryWriter toSend, List<string> files,
                                ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            // The count and the strings are written from one copy, so the count matches the
            // strings written even if the caller's list changes afterwards.
            List<string> snapshot =
                new List<string>(files);
            int count = snapshot.Count;
            toSend.Write(count);
            foreach(string val in snapshot)
            {
                StringMarshaller.Encode(toSend, val, ch);
            }
        }

        public static List<string> Decode(BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            int cnt = data.ReadInt32();
            if (cnt < 0)
            {
                throw new InvalidDataException("Invalid element count: " + cnt);
            }
            int capacity = 0;
            Stream stream = data.BaseStream;
            if (stream.CanSeek)
            {
                long remaining = stream.Length - stream.Position;
                // Caps the starting capacity at the bytes left, so a large stated count cannot
                // reserve a huge list at once: with a count of 1000000 and 20 bytes left, capacity
                // is 20. A stream that cannot seek starts at 0.
                capacity = remaining <= 0 ? 0 : (cnt < remaining ? cnt : (int)remaining);
            }
            List<string> files =
                new List<string>(capacity);
            for(int i = 0; i < cnt; i++)
            {
                files.Add(StringMarshaller.Decode(data, ch));
            }
            return files;
        }
    }
}
