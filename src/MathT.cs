/*
 * Raises a decimal to a decimal power by computing in double, so precision is only double's. The
 * cast back to decimal throws OverflowException when the result is out of decimal range.
 */
namespace Talrenia.AspNetCore.Mvc
{
    public static class MathT
    {
        public static decimal Pow(decimal x, decimal y)
        {
            return (decimal)Math.Pow((double)x, (double)y);
        }
    }
}
