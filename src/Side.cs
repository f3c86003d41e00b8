namespace Circuit
{
	/// <summary>
	/// The side of a chip that a pin sits on.
	/// </summary>
	public enum Side
	{
		West,
		East,
		North,
		South,
	}
}
