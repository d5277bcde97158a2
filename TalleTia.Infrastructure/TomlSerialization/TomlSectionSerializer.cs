using Tomlyn;
using Tomlyn.Model;

namespace TalleTia.Infrastructure.TomlSerialization;

/// <summary>
/// Пишет TomlTable обратно в текст: корневые ключи, затем секции и массивы таблиц.
/// </summary>
public static class TomlSectionSerializer
{
    public static string Serialize(TomlTable table) => Toml.FromModel(table);
}
