namespace Talrenia.Common.DependencyInjection
{
    /// <summary>
    /// Marks an interface that AddScopedWithImplementation registers along with its implementation.
    /// </summary>
    [AttributeUsage(AttributeTargets.Interface)]
    public class ServiceInterfaceAttribute : Attribute
    {
    }
}
