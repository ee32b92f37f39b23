// Stand-in for Jotunn's Jotunn.Entities.ConsoleCommand: a console command a mod adds, by name, with its help line.
using System;
using System.Collections.Generic;

namespace Jotunn.Entities
{
    public abstract partial class ConsoleCommand
    {
        public abstract string Name { get; }
        public virtual string Help => "";
        public abstract void Run(string[] args);
    }
}
