// Stand-in for the maker's ISDX file library (Nano.Isdx.Utilities): it compresses an x-ray file with GZip, in the
// form that the stand-in XrayIO reads.
using System.IO;
using System.IO.Compression;
using System.Threading;
using Rendario.Applications.NanoMineral.BasicTypes;

namespace Nano.Isdx.Utilities
{
    public static class RecompressIsdxFile
    {
        public enum ReturnErrorCodes
        {
            Success,
            AlreadyCompressed,
            Cancelled,
            Failed
        }

        /// <summary>
        /// Writes a compressed copy of <paramref name="source"/> to <paramref name="destination"/>.
        /// </summary>
        public static ReturnErrorCodes CompressIsdxFile(string source, string destination, IProgressDisplay progressDisplay, CancellationToken cancellationToken)
        {
            try
            {
                using (var input = File.OpenRead(source))
                {
                    if (input.ReadByte() == 0x1f && input.ReadByte() == 0x8b)
                    {
                        return ReturnErrorCodes.AlreadyCompressed;
                    }

                    input.Position = 0;
                    using (var output = new GZipStream(File.Create(destination), CompressionMode.Compress))
                    {
                        var buffer = new byte[81920];
                        int read;
                        while (!cancellationToken.IsCancellationRequested && (read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            output.Write(buffer, 0, read);
                            progressDisplay.UpdateProgress(100.0 * input.Position / input.Length);
                        }
                    }
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    File.Delete(destination);
                    return ReturnErrorCodes.Cancelled;
                }

                progressDisplay.UpdateProgress(100);
                return ReturnErrorCodes.Success;
            }
            catch (IOException)
            {
                return ReturnErrorCodes.Failed;
            }
        }
    }
}
