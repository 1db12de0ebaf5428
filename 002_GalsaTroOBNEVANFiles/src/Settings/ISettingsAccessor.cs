/*
 * Contract for loading a settings object of type T by file name.
 */
namespace GalsaTro.OBNEVAN.Files.Settings
{
    public interface ISettingsAccessor<T>
    {
        T ReadFile(string name, bool nameIsFullPath);
    }
}
