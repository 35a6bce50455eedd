namespace Hi.Common.Messages;

/// <summary>Readable separators used in messages.</summary>
public static class ResourceConsts
{
    /// <summary>The enumeration comma of Japanese text.</summary>
    public const string IdeographicComma = "、";
}
