using System;
using System.Collections.Generic;

namespace JalneLia.Models
{
    public static class NodeExtensions
    {
        /// <summary>
        /// Visits every node of the forest depth first (a node before its children) and yields
        /// those matching; a non-matching node's children are still visited.
        /// </summary>
        public static IEnumerable<Node> TraverseNodes(this IEnumerable<Node> i_Nodes, Func<Node, bool> i_Predicate)
        {
            var stack = new Stack<IEnumerator<Node>>();
            stack.Push(i_Nodes.GetEnumerator());
            try
            {
                while (stack.Count > 0)
                {
                    var enumerator = stack.Peek();
                    if (!enumerator.MoveNext())
                    {
                        stack.Pop().Dispose();
                        continue;
                    }

                    var node = enumerator.Current;
                    if (node == null) continue;
                    if (i_Predicate(node)) yield return node;
                    if (node.Children != null) stack.Push(node.Children.GetEnumerator());
                }
            }
            finally
            {
                while (stack.Count > 0) stack.Pop().Dispose();
            }
        }
    }
}
