/*
 * Constructing a node records its parent but does not add the node to that parent's Children list.
 */
using System.Collections.Generic;

namespace rage.ToolLib.DataStructures
{
    public class TreeNode<T>
    {
        public TreeNode(TreeNode<T> parent)
        {
            Parent = parent;
            Children = new List<TreeNode<T>>();
        }

        public T Data { get; set; }
        public TreeNode<T> Parent { get; private set; }
        public List<TreeNode<T>> Children { get; private set; }
    }
}
