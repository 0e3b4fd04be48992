/*
 * Returns a new UtcDateTimeModelBinder for DateTime and nullable DateTime models, and null for any
 * other type so that the next provider is asked.
 */
using Microsoft.AspNetCore.Mvc.ModelBinding;
using System;

namespace Talrenia.AspNetCore.Mvc
{
  public class UtcDateTimeModelBinderProvider : IModelBinderProvider
  {
    public virtual IModelBinder GetBinder(ModelBinderProviderContext context)
    {
      if (context == null)
      {
        throw new ArgumentNullException(nameof(context));
      }

      if (context.Metadata.ModelType != typeof(DateTime) &&
        context.Metadata.ModelType != typeof(DateTime?))
      {
        return null;
      }

      return new UtcDateTimeModelBinder();
    }
  }
}
