/*
 * Call-tree node: a Function, a key-path flag, and parent, child and sibling links.
 */
using JalveRel.Metric;
using JalveRel.Tool;

namespace JalveRel.IO.Data
{
    public class TreeNode
    {
        public bool isKeyPath;
        public Function function;
        public TreeNode parent;
        public TreeNode child, sibling;
    }
}
