/*
 * Provides one static helper that returns the sum of two doubles.
 */
namespace Jalsavo.SolneLia.Base
{
    public static class Demo
    {
        public static double Add(double a, double b) => a + b;
    }
}
