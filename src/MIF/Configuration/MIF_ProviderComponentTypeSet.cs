/*
 * Holds a static array naming the single named-pipe provider type.
 */
using MIF.Provider;
using System;

namespace MIF.Configuration
{
    class MIF_ProviderComponentTypeSet
    {
	    private static readonly Type[] _types =
        {
            typeof(MINamedPipeProvider),
        };
    }
}
