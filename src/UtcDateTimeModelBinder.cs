/*
 * Binds DateTime and nullable DateTime models from the first submitted value. A missing or empty
 * value leaves the result unset, text that parses is bound, and text that does not parse adds a
 * model error. A parsed value marked as UTC is converted to server local time, and any other value
 * is kept as parsed.
 */
using Microsoft.AspNetCore.Mvc.ModelBinding;
using System;
using System.Threading.Tasks;

namespace Talrenia.AspNetCore.Mvc
{
  public class UtcDateTimeModelBinder : IModelBinder
  {
    public virtual Task BindModelAsync(ModelBindingContext bindingContext)
    {
      if (bindingContext == null)
      {
        throw new ArgumentNullException(nameof(bindingContext));
      }

      var modelName = bindingContext.ModelName;

      var valueProviderResult = bindingContext.ValueProvider.GetValue(modelName);
      if (valueProviderResult == ValueProviderResult.None)
      {
        return (Task.CompletedTask);
      }

      // The raw value is recorded before parsing, so a redisplayed form can show what was sent
      // even when parsing fails.
      bindingContext.ModelState.SetModelValue(modelName, valueProviderResult);

      var value = valueProviderResult.FirstValue;
      if (string.IsNullOrEmpty(value))
      {
        return (Task.CompletedTask);
      }

      if (DateTime.TryParse(value, out DateTime dateTime))
      {
        if (dateTime.Kind == DateTimeKind.Utc)
        {
          bindingContext.Result = ModelBindingResult.Success(
            dateTime.ToLocalTime()
          );
        }
        else
        {
          bindingContext.Result = ModelBindingResult.Success(
            dateTime
          );
        }
      }
      else
      {
        bindingContext.ModelState.TryAddModelError(
          modelName,
          $"DateTime not valid: {value}"
        );
      }

      return Task.CompletedTask;
    }
  }
}
