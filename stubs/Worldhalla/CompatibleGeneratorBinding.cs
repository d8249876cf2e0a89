// Stand-in for Worldhalla's binding to a generator it can run (CompatibleGeneratorBinding), with that generator's settings.
using Worldhalla.API.Settings;

namespace Worldhalla.Plugin.Core
{
    public class CompatibleGeneratorBinding : GeneratorBinding
    {
        public CompatibleGeneratorBinding(RegisteredGenerator generator, ISettings settings)
        {
            Generator = generator;
            GeneratorSettings = settings;
        }

        public RegisteredGenerator Generator { get; }
        public ISettings GeneratorSettings { get; }
    }
}
