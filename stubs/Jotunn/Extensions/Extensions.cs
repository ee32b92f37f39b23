// Stand-in for Jotunn's Jotunn.Extensions namespace: its extension methods, as the mods call them.
namespace Jotunn.Extensions
{
    public static partial class ObjectExtensions
    {
    }
}
