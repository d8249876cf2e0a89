// Stand-in for Worldhalla's generator settings interface (ISettings).
namespace Worldhalla.API.Settings
{
    public interface ISettings
    {
        byte[] SaveToBinaryBlob();
    }
}
