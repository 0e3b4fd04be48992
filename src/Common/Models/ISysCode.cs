namespace Talrenia.Common.Models
{
    /// <summary>
    /// A row of a system code table, listed by ExtensionMethods.GetSysCodes.
    /// </summary>
    public interface ISysCode
    {
        string? SysValue { get; }
        string Description { get; }
        bool Active { get; }
        int Sequence { get; }
    }
}
