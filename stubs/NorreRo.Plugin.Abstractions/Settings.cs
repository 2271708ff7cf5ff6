// Stand-in for the CMS host's plug-in SDK (not the real one): settings declarations and reads.
namespace NorreRo.Plugin.Abstractions;

public enum SettingKind { Text }

public record SettingSpec(string Key, string Label, SettingKind Kind)
{
    public string? Help { get; init; }
    public string? Group { get; init; }
}

public interface ISettingsBuilder
{
    void Add(SettingSpec spec);
    void TextArea(string key, string label, string defaultValue, string? help);
    void Choice(string key, string label, string defaultValue, IReadOnlyList<FieldOption> options, string? help);
    void Bool(string key, string label, bool defaultValue, string? help);
}

public interface IPluginSettings
{
    string? Get(string key);
    bool GetBool(string key);
}
