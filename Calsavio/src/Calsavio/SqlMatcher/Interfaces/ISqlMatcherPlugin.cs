using System;

namespace Calsavio.SqlMatcher.Interfaces
{
    /// <summary>
    /// The information and start members that the host calls on every plugin it creates.
    /// </summary>
    public interface ISqlMatcherPlugin
    {
        string Description { get; }
        string Category { get; }
        double Sequence { get; }
        bool Active { get; }
        void Initialize();
    }
}
