// Stand-in for the game's save file writer (FileWriter): a file written through its binary writer, closed by Finish.
using System.IO;
using System.Runtime.CompilerServices;

public class FileWriter
{
    public BinaryWriter m_binary;

    public FileWriter(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        m_binary = new BinaryWriter(File.Create(path));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Finish()
    {
        m_binary.Flush();
        m_binary.Dispose();
    }
}
