// Stand-in for the game's utility functions (Utils).
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class Utils
{
    // Calls that ran the body below (stand-in only, so that a skipped body shows).
    public static int s_chebyshevCalls;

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

    // The largest of the three axis distances, through Mathf.Max's params array: one new float[3] a call.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float ChebyshevDistance(Vector3 a, Vector3 b)
    {
        s_chebyshevCalls++;
        return Mathf.Max(Mathf.Abs(a.x - b.x), Mathf.Abs(a.y - b.y), Mathf.Abs(a.z - b.z));
    }
}
