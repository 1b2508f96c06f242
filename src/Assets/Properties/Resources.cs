using System.Resources;

namespace Assets.Properties;

/// <summary>
/// The toolbar art of the Assets part. Its images are not in this repository, so the resource file
/// holds none and Form1 draws its own mark for each missing icon.
/// </summary>
internal static class Resources
{
    internal static ResourceManager ResourceManager { get; } = new ResourceManager("Assets.Properties.Resources", typeof(Resources).Assembly);
}
