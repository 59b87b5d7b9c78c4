/*
 * Declares an empty class in the taxtest namespace; it has no members.
 */
namespace taxtest
{
    class Placeholder
    {
    }
}
