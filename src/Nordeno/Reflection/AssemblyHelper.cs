using System;

namespace Nordeno.Reflection
{
    /// <summary>
    /// Reads facts of the assembly that declares a type.
    /// </summary>
    public static class AssemblyHelper
    {
        /////////////////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// The version of the assembly that declares <paramref name="type"/>.
        /// </summary>
        public static Version GetAssemblyVersion(Type type) => type.Assembly.GetName().Version;

        /////////////////////////////////////////////////////////////////////////////////////
    }
}
