/*
 * Declares an empty class whose Execute method does nothing.
 */
namespace CorUI;

public class _Imports
{
    protected void Execute()
    {
    }
}
