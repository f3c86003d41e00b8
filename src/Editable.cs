/*
 * Declares an empty public class whose only member is a parameterless constructor.
 */
namespace Circuit
{
	public class Editable
	{
		public Editable ()
		{
		}
	}
}
