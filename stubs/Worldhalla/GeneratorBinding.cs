// Stand-in for Worldhalla's binding of a world to its generator (GeneratorBinding).
namespace Worldhalla.Plugin.Core
{
    public class GeneratorBinding
    {
    }
}
