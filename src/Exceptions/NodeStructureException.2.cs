using System;
using System.Runtime.Serialization;

namespace IxveRo.Exceptions
{
    /// <summary>
    /// Raised when the scene or tileset lacks a layer or custom data layer that a node needs at
    /// setup.
    /// </summary>
    [Serializable]
    public class NodeStructureException : Exception
    {
        public NodeStructureException() { }
        public NodeStructureException(string message) : base(message) { }
        public NodeStructureException(string message, Exception innerException) : base(message, innerException) { }
        /// <summary>
        /// This constructor supports the legacy serialization pattern that goes with
        /// [Serializable].
        /// </summary>
        protected NodeStructureException(
          SerializationInfo info,
          StreamingContext context) : base(info, context) { }
    }
}
