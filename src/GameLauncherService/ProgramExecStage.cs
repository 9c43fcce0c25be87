namespace Chaos.GameLauncherService
{
    /// <summary>
    /// Values follow declaration order, so reordering shifts later numbers.
    /// </summary>
    public enum ProgramExecStage
    {
        Start,
        FetchPatchList,
        InitXunleiSDK,
        SkipInitXunleiSDK,
        StartUpdate,
        StartUpdateHotPatch,
        UpdateFinished,
        StartButtonClicked, // click start game button
        StartGame,// start launch or real start game          
        AutoClose,
        Close,
    }

    public enum VideoDriverState
    {
        /// <summary>
        /// Zero, so a default value reads as OK.
        /// </summary>
        OK = 0,
        Update,
        Banned,
    }
}
