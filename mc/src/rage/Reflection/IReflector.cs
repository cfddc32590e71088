using rage.Generator;
using rage.Serialization;
using rage.Transform;

namespace rage.Reflection
{
    /// <summary>
    /// Finds the plug-ins in the assemblies on the JIT paths: transformers and generators by class
    /// name (full or short), serializers by the type their CanSerialize attribute names. Each
    /// returns null where nothing fits.
    /// </summary>
    public interface IReflector
    {
        ITransformer CreateTransformer(string className);
        IGenerator CreateGenerator(string className);
        ISerializer FindSerializer(string typeName);
    }
}
