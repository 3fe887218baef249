/*
 * Choices for a name collision when creating, renaming or moving a file; GenerateUniqueName is 0
 * and the default.
 */
namespace Cytebex.Platform.File
{
    public enum CollisionOption
    {
        GenerateUniqueName = 0,
        ReplaceExisting,
        FailIfExists,
        OpenIfExists
    }
}
