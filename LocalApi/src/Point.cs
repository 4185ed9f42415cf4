/*
 * A plain 3D position used for character coordinates.
 */
namespace NivalisModdingToolkit
{
    public sealed record Point(float X, float Y, float Z);
}
