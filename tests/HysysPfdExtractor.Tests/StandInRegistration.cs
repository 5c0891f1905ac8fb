using System.Runtime.CompilerServices;
using HysysStandIn;

namespace HysysPfdExtractor.Tests
{
    internal static class StandInRegistration
    {
        // Before any test: code that is compiled before the patch may keep Mono's own activation
        [ModuleInitializer]
        internal static void Register()
        {
            ComActivation.Register();
        }
    }
}

namespace System.Runtime.CompilerServices
{
    // net48 lacks the attribute; the compiler needs only its name
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}
