/*
 * Supplies ZeroDecimalModelBinder only for non-nullable decimal; decimal? and every other type get
 * null, so other providers handle them.
 */
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace Talrenia.AspNetCore.Mvc
{
  public class ZeroDecimalModelBinderProvider : IModelBinderProvider
  {
    public virtual IModelBinder GetBinder(ModelBinderProviderContext context)
    {
      if (context.Metadata.ModelType == typeof(decimal))
      {
        return new ZeroDecimalModelBinder();
      }
      return null;
    }
  }
}
