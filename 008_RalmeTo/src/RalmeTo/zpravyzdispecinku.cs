/*
 * Declares an empty internal class with no members or behavior.
 */
namespace Ralmeto
{
    internal class zpravyzdispecinku
    {
    }
}
