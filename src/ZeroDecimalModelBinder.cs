/*
 * Binds decimal models so that a missing or empty value becomes 0 instead of leaving the model
 * unbound. Other text is parsed by decimal.TryParse with current-culture rules, and unparsable
 * text adds a model error without setting a result.
 */
using Microsoft.AspNetCore.Mvc.ModelBinding;
using System.Threading.Tasks;

namespace Talrenia.AspNetCore.Mvc
{
  public class ZeroDecimalModelBinder : IModelBinder
  {
    public virtual Task BindModelAsync(ModelBindingContext bindingContext)
    {
      var valueProviderResult = bindingContext.ValueProvider.GetValue(bindingContext.ModelName);

      // For example, a form field posted as an empty string binds as 0m.
      if (valueProviderResult == ValueProviderResult.None || string.IsNullOrEmpty(valueProviderResult.FirstValue))
      {
        bindingContext.Result = ModelBindingResult.Success(0m);
        return Task.CompletedTask;
      }

      var value = valueProviderResult.FirstValue;

      if (decimal.TryParse(value, out decimal result))
      {
        bindingContext.Result = ModelBindingResult.Success(result);
        return Task.CompletedTask;
      }

      bindingContext.ModelState.AddModelError(bindingContext.ModelName, "Invalid decimal value");
      return Task.CompletedTask;
    }
  }
}
