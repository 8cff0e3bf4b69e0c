/*
 * Pairs a source and a target folder path, fixed at construction and read-only afterwards.
 */
namespace SolmeNex
{
    public class Folders
    {
        public string Source { get; private set; }

        public string Target { get; private set; }

        public Folders(string source, string target)
        {
            Source = source;
            Target = target;
        }
    }
}
