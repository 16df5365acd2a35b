using System;


namespace AIGame.Core
{
    // Enum that represent one of the teams exist in the game
    [Serializable]
    public enum Team
    {
        Red,
        Blue,
        /// <summary>
        /// None and Both let values mean no owner or every team.
        /// </summary>
        None,
        Both
    }
}
