namespace Talrenia.Common.Validation
{
    /// <summary>
    /// A validation failure of one field, taken into a ModelState by ExtensionMethods.AddModelError.
    /// </summary>
    public class ModelValidationException : Exception
    {
        public string FieldName { get; }

        public ModelValidationException(string fieldName, string message) : base(message)
        {
            FieldName = fieldName;
        }
    }
}
