namespace Circuit
{
	/// <summary>
	/// Dump type ids of elements that name theirs through this enum; every id is unique among all
	/// elements' ids and letter codes.
	/// </summary>
	public enum ElementType
	{
		AndGate = 150,
		NandGate = 151,
		Buzzer = 280,
		DCMotor = 281,
	}
}
