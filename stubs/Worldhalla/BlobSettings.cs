// Stand-in for a world generator's settings (BlobSettings): settings kept as the bytes they are saved as.
using Worldhalla.API.Settings;

namespace Worldhalla.Plugin.Core
{
    public sealed class BlobSettings : ISettings
    {
        public BlobSettings(byte[] data) => Data = (byte[])data.Clone();

        public byte[] Data { get; }

        public byte[] SaveToBinaryBlob() => (byte[])Data.Clone();
    }
}
