/*
 * Identifies one element post and caches its point and direction; equality and hashing compare
 * only element and post.
 */
namespace Circuit
{
	/// <summary>
	/// A specific element end point
	/// </summary>
	public class PostRef
	{
		public readonly CircuitElm Element;
		public readonly int Post;
		public readonly CircuitPoint Point;
		public readonly int Direction;

		public PostRef(CircuitElm elm, int post)
		{
			this.Element = elm;
			this.Post = post;
			// A null element leaves Point and Direction at their defaults.
			if (elm != null)
			{
				Point = elm.getPost(post);
				this.Direction = elm.GetPostDirection(post);
			}
		}

		public override bool Equals(object obj)
		{
			var pr = obj as PostRef;
			return pr != null && pr.Element == Element
				   && pr.Post == Post;
		}

		public override int GetHashCode()
		{
			// A null element adds zero to the sum.
			return (Element == null ? 0 : Element.GetHashCode()) + Post.GetHashCode();
		}

		public override string ToString()
		{
			return string.Format("[{0}:{1}]", Element, Post);
		}
	}
}
