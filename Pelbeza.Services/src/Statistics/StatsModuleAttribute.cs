/*
 * An attribute that carries a statistics module name; the parameterless form gives an empty name
 * rather than null.
 */
using System;

namespace Pelbeza.Services.Statistics
{
    public class StatsModuleAttribute : Attribute
    {
        public StatsModuleAttribute()
        {
            moduleName = "";
        }

        public StatsModuleAttribute(string moduleName)
        {
            this.moduleName = moduleName;
        }

        public string ModuleName { get { return moduleName; } }
        private string moduleName;
    }   
}
