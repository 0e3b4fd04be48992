/*
 * Collects error messages per field name, one set per field, so a message repeated for a field is
 * stored once.
 */
namespace Talrenia.Common.Models
{
    /// <summary>
    /// Keeps each field's error messages, once each, apart from a ModelStateDictionary.
    /// </summary>
    public class ModelStateTracker
    {
        private readonly Dictionary<string, HashSet<string>> errors = new Dictionary<string, HashSet<string>>();

        public IReadOnlyDictionary<string, IReadOnlySet<string>> Errors
        {
            // A new dictionary is built on each read, but its sets are the tracker's own, so later
            // messages for a field already listed show through it.
            get { return errors.ToDictionary(kvp => kvp.Key, kvp => (IReadOnlySet<string>)kvp.Value); }
        }

        public void AddErrors(IDictionary<string, string[]> fieldErrors)
        {
            foreach (var kvp in fieldErrors)
            {
                if (!errors.TryGetValue(kvp.Key, out var messages))
                {
                    errors[kvp.Key] = messages = new HashSet<string>();
                }
                messages.UnionWith(kvp.Value);
            }
        }
    }
}
