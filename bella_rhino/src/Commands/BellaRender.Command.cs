/*
 * Base command that uses the runtime class name as both the English and the local name, so
 * renaming a class renames its command.
 */
using Rhino;
using Rhino.Commands;

namespace bella_rhino.Commands
{
    public abstract class BellaCommand : Command
    {
        public override string EnglishName
        {
            get { return this.GetType().Name; }
        }
        public override string LocalName
        {
            get { return this.GetType().Name; }
        }
    }
}
