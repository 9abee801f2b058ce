// Stand-in for the outside Lua reading library: names the Lua key that a property or field maps to.
using System;

namespace Lua
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class LuaMemberAttribute : Attribute
    {
        public string Name { get; set; }
    }
}
