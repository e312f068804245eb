/*
 * Holds the name that a repository context is opened with.
 */
namespace Elvavex.Contents
{
    public class Repository
    {
        public string Name { get; set; }
    }
}
