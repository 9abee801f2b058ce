/*
 * Names the kinds of location a game's install folder is searched in.
 */
namespace GameModPatcher.Models.Enums;

public enum GameSourceType
{
    Steam,
    AppData,
    UserProfile,
    Custom
}
