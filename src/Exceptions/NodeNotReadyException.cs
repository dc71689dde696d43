using System;
using System.Runtime.Serialization;

namespace IxveRo.Exceptions
{
    /// <summary>
    /// Raised when a member is used before _Ready has resolved the indices it depends on, or a
    /// node is used before its own setup in `_Ready` has run.
    /// </summary>
    [Serializable]
    public class NodeNotReadyException : NotReadyException
    {
        /// <summary>
        /// The parameterless form supplies a default message, so throw sites can stay bare.
        /// </summary>
        public NodeNotReadyException() : base("Node not ready.") { }
        public NodeNotReadyException(string message) : base(message) { }
        public NodeNotReadyException(string message, Exception innerException) : base(message, innerException) { }
        protected NodeNotReadyException(
          SerializationInfo info,
          StreamingContext context) : base(info, context) { }
    }
}
