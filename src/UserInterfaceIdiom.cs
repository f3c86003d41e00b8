/*
 * An enum of three values, Phone, Pad and Desktop, numbered 0 to 2.
 */
namespace Circuit
{
    public enum UserInterfaceIdiom
    {
        Phone,
        Pad,
        Desktop,
    }
}
