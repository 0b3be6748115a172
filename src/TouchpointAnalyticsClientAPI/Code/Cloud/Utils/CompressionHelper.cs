/*
 * Compresses an in-memory buffer into an output stream with Snappy. On any Snappy failure it logs
 * a warning, empties the output and tries again with gzip. Both paths go through Squash, which
 * rewinds the source, copies it through the compressor and always disposes the compressor. The
 * output stream stays open, so the caller can still read it.
 */
using System;
using System.IO;
using System.IO.Compression;
using Snappy;

namespace TouchpointAnalyticsClientAPI.Code.Cloud.Utils
{
    internal static class CompressionHelper
    {
        private static readonly log4net.ILog LOG = log4net.LogManager.GetLogger(typeof(CompressionHelper));
        internal static void Compress(System.IO.MemoryStream fileContentsStream, System.IO.MemoryStream outFinalStream)
        {
            try
            {
                Squash(new SnappyStream(outFinalStream, CompressionMode.Compress, true), fileContentsStream);
            }
            catch (Exception ex)
            {
                LOG.Warn("Unable to compress using Snappy Compression: " + ex.Message + ". Falling back to gzip");
                // Drops any partial Snappy bytes so the gzip data starts in an empty stream.
                outFinalStream.SetLength(0);
                
            Squash(new GZipStream(outFinalStream, CompressionMode.Compress, true), fileContentsStream);
            }
        }

        private static void Squash(Stream compressionStream, MemoryStream fileContentsStream)
        {
            try
            {
                // Rewinds so the whole buffer is compressed even if the caller left its position
                // at the end.
                fileContentsStream.Position = 0;
                fileContentsStream.CopyTo(compressionStream);
                fileContentsStream.Flush();
                compressionStream.Flush();
            }
            catch (Exception ex)
            {
                LOG.Warn("Error compressing record: " + ex.Message);
                throw;
            }
            finally
            {
                if (compressionStream != null)
                {
                    compressionStream.Dispose();
                }
            }
        }
    }
}
