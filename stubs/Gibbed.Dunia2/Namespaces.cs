// Stand-in for namespaces of Gibbed.Dunia2 (not served by any registry) that the mod installer
// imports with "using" but takes nothing from. A namespace exists only through a type in it, so
// each holds one empty internal type.
namespace Gibbed.Dunia2.FileFormats.ArchiveFileFormat
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace Gibbed.Dunia2.FileFormats.SnowWorldDatabase
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace Gibbed.Dunia2.ConvertResource
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace Gibbed.Dunia2.ConvertLuaDeclarationList
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace Gibbed.Dunia2.Checksum
{
    internal static class NamespacePlaceholder
    {
    }
}
