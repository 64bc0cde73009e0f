/*
 * Declares the internal Dlt645 class, which has no members.
 */
namespace Protocol_Tool
{
    class Dlt645
    {
    }
}
