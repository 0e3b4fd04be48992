namespace Talrenia.Common.Models
{
    /// <summary>
    /// A row of a code table, listed by ExtensionMethods.GetCodes.
    /// </summary>
    public interface ICode
    {
        string? Code { get; }
        string Description { get; }
        bool Active { get; }
        int Sequence { get; }
    }
}
