/*
 * Declares two parameterless marker attributes for methods and one class attribute that keeps a
 * path string, readable through its Path property.
 */
using System;

namespace Flower.Workflow
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class InitAttribute: Attribute
    {
        
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ReleaseAttribute: Attribute
    {

    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PathAttribute: Attribute
    {
        private readonly string _path;
        public string Path { get { return _path; } }

        /// <summary>
        /// The path is stored as given; null or empty values are not rejected.
        /// </summary>
        public PathAttribute(string path)
        {
            _path = path;
        }
    }
}
