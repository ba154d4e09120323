// Stand-in for R2API.Utils: the NetworkCompatibility attribute (kept as a marker only).
using System;

namespace R2API.Utils
{
    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public sealed class NetworkCompatibility : Attribute { }
}
