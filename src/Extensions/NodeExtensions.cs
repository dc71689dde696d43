using Godot;
using IxveRo.Exceptions;

namespace IxveRo.Extensions;

public static class NodeExtensions
{
    /// <summary>
    /// Finds child node by its path. Like `GetNode()`, except it throws a `NodeChildNotFoundException` instead of
    /// printing and error if the node isn't found.
    /// </summary>
    /// <param name="nodePath">Path to a node, relative to self`.</param>
    public static T GetNodeNotNull<T>(this Node from, string nodePath) where T : GodotObject
    {
        // The `{ } i` pattern matches only a non-null result, so a null lookup falls through to
        // the throw, which carries the requested path.
        if (from.GetNode<T>(nodePath) is { } i) return i;
        throw new NodeChildNotFoundException(nodePath);
    }
}
