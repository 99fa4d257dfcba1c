/*
 * Declares three enums: Kind, Heading and Pin.
 */
namespace Wanted
{
    internal enum Kind { Kill, Gather, Trophy, Provisions }

    internal enum Heading { None, Wanted, Runes }

    /// <summary>
    /// None comes last here, so a default Pin is Nail.
    /// </summary>
    internal enum Pin { Nail, Arrow, Knife, None }
}
