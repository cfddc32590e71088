/*
 * A tree holds only a settable root node; a new tree's root is null.
 */
namespace rage.ToolLib.DataStructures
{
    public class Tree<T>
    {
        public TreeNode<T> Root { get; set; }
    }
}
