/*
 * Compares select list items only by Value, with a null Value counted the same as an empty one,
 * and ignores Text and Selected. This suits Distinct or set lookups on list items.
 */
using Microsoft.AspNetCore.Mvc.Rendering;

namespace Talrenia.AspNetCore.Mvc
{
    public class SelectListValueCompare : IEqualityComparer<SelectListItem>
    {
        public bool Equals(SelectListItem? x, SelectListItem? y)
        {
            if (x == null && y == null)
            {
                return true;
            }
            else if (x == null || y == null)
            {
                return false;
            }

            return ((x.Value ?? "") == (y.Value ?? ""));
        }
        public int GetHashCode(SelectListItem obj)
        {
            // Null is mapped to "" here as in Equals, so items that compare equal share a hash
            // code.
            return (obj.Value ?? "").GetHashCode();
        }
    }
}
