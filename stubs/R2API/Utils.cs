// Stand-in for R2API.Utils: the NetworkCompatibility attribute (kept as a marker only).
using System;

namespace R2API.Utils
{
    /// <summary>Declares the plugin's network compatibility; the stand-in has no lobby to check it.</summary>
    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public sealed class NetworkCompatibility : Attribute { }
}
