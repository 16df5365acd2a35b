namespace AIGame.Core.Enums
{
    /// <summary>
    /// Indices into CharacterFrame.reactionSprites, one face per portrait state.
    /// </summary>
    public enum CFPortrait
    {
        IDLE,
        POISONED,
        BOOSTED,
        DOWNED,
        FLAG
    }
}
