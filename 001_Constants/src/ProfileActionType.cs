/*
 * Actions on profiles; UpdateAll is zero, so it is this enum's default value.
 */
namespace Constants
{
    public enum ProfileActionType 
    {
        UpdateAll = 0,
        Update = 1,
        Disable = 2,
        Delete = 3
    }
}
