// Plain stand-in for Rhino's SDK (RhinoCommon): plug-ins and commands.
namespace Rhino.Commands
{
    public enum Result
    {
        Success,
        Cancel,
        Failure,
        UnknownCommand
    }

    public enum RunMode
    {
        Interactive
    }

    public abstract class Command
    {
        /// <summary>Every command created, as Rhino registers each one its plug-ins make.</summary>
        internal static readonly List<Command> Loaded = new();

        protected Command()
        {
            Loaded.Add(this);
        }

        public abstract string EnglishName { get; }

        protected internal abstract Result RunCommand(RhinoDoc doc, RunMode mode);
    }
}

namespace Rhino.PlugIns
{
    public abstract class PlugIn
    {
    }
}
