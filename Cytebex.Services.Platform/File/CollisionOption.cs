/*
 * Choices for handling a name that already exists when creating, renaming or moving.
 */
namespace Cytebex.Services.Platform.File
{
    public enum CollisionOption
    {
        GenerateUniqueName,
        ReplaceExisting,
        FailIfExists,
        OpenIfExists
    }
}
