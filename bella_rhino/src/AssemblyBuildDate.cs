/*
 * Declares an assembly-only attribute holding one unsigned 64-bit BuildDate value, which is zero
 * when constructed without arguments.
 */
using System;

namespace bella_rhino
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class AssemblyBuildDate : Attribute
    {
        public ulong BuildDate { get; set; }
        public AssemblyBuildDate() : this(0) { }
        public AssemblyBuildDate(ulong buildDate) { BuildDate = buildDate; }
    }
}
