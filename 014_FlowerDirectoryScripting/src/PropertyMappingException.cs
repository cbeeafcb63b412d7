using System;

namespace Flower.Directory.Scripting
{
    /// <summary>
    /// Thrown when a script property has the wrong type for the entry field it maps to.
    /// </summary>
    public class PropertyMappingException : Exception
    {
        /// <summary>
        /// Represents an exception occurred when a property of a
        /// JavaScript object cannot be mapped to a Flower metadata.
        /// </summary>
        /// <param name="propertyName">
        /// Property name of the JavaScript object.
        /// </param>
        /// <param name="clrType">
        /// CLR type expected in mapping.
        /// </param>
        /// <param name="jsType">
        /// JavaScript type of the actual value.
        /// </param>
        public PropertyMappingException(string propertyName, Type clrType, string jsType)
            : base(string.Format("Unable to get a value as type {0} of the property {1} of type {2}.",
                clrType.FullName, propertyName, jsType))
        {
        }
    }
}
