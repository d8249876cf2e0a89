// Stand-in for Worldhalla's registered world generator (RegisteredGenerator).
using Worldhalla.API.Settings;

namespace Worldhalla.Plugin.Core
{
    public class RegisteredGenerator
    {
        public RegisteredGenerator(string guid) => Guid = guid;

        public string Guid { get; }

        public ISettings LoadSettings(byte[] blob) => new BlobSettings(blob);
    }
}
