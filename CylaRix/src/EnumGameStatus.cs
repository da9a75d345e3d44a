/*
 * Names the three states that get_GameStatus returns for each queued game.
 */
namespace CylaRix {
    [System.Runtime.InteropServices.GuidAttribute("9453A161-626C-47F4-9483-DDEAD1CFA4E7")]
    public enum EnumGameStatus {
        
        GS_QUEUED_DOWNLOADING = 1,
        
        GS_QUEUED_PAUSED = 2,
        
        GS_FULLDOWNLOADED = 3,
    }
}
