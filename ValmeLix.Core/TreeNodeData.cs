/*
 * Stores a tree node's path string and its Example as read-write properties.
 */
namespace ValmeLix.Core
{
    public class TreeNodeData
    {
         // Path
        private string _path;
        
        // Example
        private Example _example;

        /// <summary>
        /// Setters assign without checks, so null or empty values are kept as given.
        /// </summary>
        public string Path { get { return _path; } set { _path = value; } }
        public Example Example { get { return _example; } set { _example = value; } }
   }
}
