/*
 * Extension that reads a stream's contents into a new byte array.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace RenriTec
{
    public static class StreamExtensions
    {
        public static byte[] ToByteArray(this Stream instream)
        {
            // MemoryStream.ToArray returns the whole buffer whatever the Position; the CopyTo path
            // below reads only from the current position onward.
            if (instream is MemoryStream)
                return ((MemoryStream)instream).ToArray();

            using (var memoryStream = new MemoryStream())
            {
                instream.CopyTo(memoryStream);
                return memoryStream.ToArray();
            }
        }
    }
}
