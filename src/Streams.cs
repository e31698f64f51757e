/*
 * Stream helpers that report failure through a ref FError plus a false or null return instead of
 * throwing: exceptions inside their loops are caught and turned into errors in the streams domain.
 * ReadExactly and the length-bounded copy keep reading until the requested count arrives and treat
 * an early end of stream as an EOF error, while the unbounded copy runs until Read returns zero.
 * The length-bounded copy also refuses any chunk of more than 128 bytes that is all zeros, and
 * maps sharing or lock violations to a file-in-use error.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Selrinor
{
    public static class Streams
    {
        /// <summary>
        /// 64 KiB; the buffer size and the cap on each single read.
        /// </summary>
        private const int BUFSIZE = 65536;

        public static string GetErrorDomain()
        {
            return "StreamsErrorDomain";
        }

        /// <summary>
        /// Loops because Read may return fewer bytes than asked; a length of 0 returns an empty
        /// array without reading, and any failure returns null.
        /// </summary>
        public static byte[] ReadExactly(Stream theFrom, int length, ref FError error)
        {
            byte[] data = new byte[length];
            int nreceived = 0;
            try
            {
                while (nreceived < length)
                {
                    int tocopy = length - nreceived;
                    int nread = theFrom.Read(data, nreceived, tocopy);
                    if (nread <= 0)
                    {
                        error = new FError(GetErrorDomain(), FError.ERROR_EOF, "failed to read " + length + " bytes from stream (received " + nreceived + ")");
                        return null;
                    }
                    nreceived += nread;
                }
            }
            catch (Exception e)
            {
                error = new FError(GetErrorDomain(), -1, e.Message);
                return null;
            }
            return data;
        }

        /// <summary>
        /// Setting Position sits outside the try, so a non-seekable source throws to the caller
        /// instead of setting error.
        /// </summary>
        public static bool CopyFromStreamToStream(Stream theFrom, long offset, long length, Stream theTo, ref FError error)
        {
            theFrom.Position = offset;
            return CopyFromStreamToStream(theFrom, length, theTo, ref error);
        }

        public static bool CopyFromStreamToStream(Stream theFrom, long length, Stream theTo, ref FError error)
        {
            byte[] data = new byte[BUFSIZE];
            long nreceived = 0;
            try
            {
                while (nreceived < length)
                {
                    // Each read is capped at BUFSIZE; e.g. a length of 150000 reads 65536, 65536
                    // and then 18928 bytes.
                    long tocopy = length - nreceived;
                    if (tocopy > BUFSIZE)
                        tocopy = BUFSIZE;
                    int nread = theFrom.Read(data, 0, (int)tocopy);
                    if (nread <= 0)
                    {
                        error = new FError(GetErrorDomain(), FError.ERROR_EOF, "failed to read " + length + " bytes from stream (received " + nreceived + ")");
                        return false;
                    }
                    // A chunk with no non-zero byte and more than 128 bytes stops the copy before
                    // it is written; chunks already written stay in theTo.
                    bool foundNonZero = false;
                    for (int i = 0; i < nread; i++)
                    {
                        if (data[i] != 0)
                        {
                            foundNonZero = true;
                            break;
                        }
                    }
                    if (foundNonZero == false && nread > 128)
                    {
                        error = new FError(GetErrorDomain(), -1, "attempted to write " + nread + " nulls");
                        return false;
                    }
                    theTo.Write(data, 0, nread);
                    nreceived += nread;
                }
                theTo.Flush();
            }
            catch (Exception e)
            {
                error = new FError(GetErrorDomain(), -1, e.Message);

                // Sharing and lock violations replace the generic stream error with a file-in-use
                // error, so callers can tell a locked file apart.
                UInt32 hr = (UInt32)Marshal.GetHRForException(e);
                if (hr == HRESULT.ERROR_SHARING_VIOLATION || hr == HRESULT.ERROR_LOCK_VIOLATION)
                {
                    error = new FError("FileManagerErrorDomain", FError.ERROR_WINDOWS_FILE_IN_USE, "Error reading stream: " + e.Message);
                }

                return false;
            }
            return true;
        }

        /// <summary>
        /// Copies until the source reports end of stream, with no length limit and no zero-byte
        /// check.
        /// </summary>
        public static bool CopyFromStreamToStream(Stream theFrom, Stream theTo, ref FError error)
        {
            byte[] buf = new byte[BUFSIZE];
            int nread;
            try
            {
                do
                {
                    nread = theFrom.Read(buf, 0, BUFSIZE);
                    if (nread < 0)
                    {
                        error = new FError(GetErrorDomain(), -1, "failed to read bytes from stream");
                        return false;
                    }
                    if (nread > 0)
                    {
                        theTo.Write(buf, 0, nread);
                    }
                } while (nread != 0);
                theTo.Flush();
            }
            catch (Exception e)
            {
                error = new FError(GetErrorDomain(), -1, e.Message);
                return false;
            }

            return true;
        }
    }
}
