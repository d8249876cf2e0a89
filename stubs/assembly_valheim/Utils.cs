// Stand-in for the game's utility functions (Utils).
using System.IO;
using System.IO.Compression;

public static class Utils
{
    public static byte[] Compress(byte[] inputArray)
    {
        using var output = new MemoryStream();
        using (var gzip = new GZipStream(output, CompressionLevel.Fastest)) gzip.Write(inputArray, 0, inputArray.Length);
        return output.ToArray();
    }

    public static byte[] Decompress(byte[] inputArray)
    {
        using var output = new MemoryStream();
        using (var gzip = new GZipStream(new MemoryStream(inputArray), CompressionMode.Decompress)) gzip.CopyTo(output);
        return output.ToArray();
    }
}
