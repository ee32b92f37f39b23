// Stand-in for the Unity engine's TextGenerator: TextGenerator, with the members the mods call.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class TextGenerator { }
}

namespace UnityEngine
{
    public partial class TextGenerator
    {
        public object characters;
        public object lines;
        public bool Populate(string shown, object settings) {  return default; }
    }
}
