using System.Runtime.CompilerServices;

namespace Cytebex.Core.Logging
{
    /// <summary>
    /// Identifies one log message of the <see cref="LogEnum"/> catalogue
    /// </summary>
    public class LogId
    {
        /// <summary>
        /// Creates the id; inside a field initializer the name is the field's name
        /// </summary>
        public LogId([CallerMemberName] string name = null)
        {
            Name = name;
        }

        /// <summary>
        /// Name of the id, e.g. "S0153"
        /// </summary>
        public string Name { get; }

        public override string ToString() => Name;
    }
}
