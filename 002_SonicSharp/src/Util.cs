using System.Security.Cryptography;

namespace SonicSharp
{
    /// <summary>
    /// Member order fixes each value, starting at FF as 0.
    /// </summary>
    public enum NetType { FF, TDNN, ELMAN, };
    /// <summary>
    /// Values start at SNNS as 0; reordering changes them.
    /// </summary>
    public enum NetFileType { SNNS, LASPP, };
};
