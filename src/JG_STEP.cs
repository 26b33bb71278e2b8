/*
 * JG_STEP names the steps of init, hot update and background download. DL_FILE_STATUS names the
 * states of a single resource download.
 */
namespace JGGame
{
    // 静默下载与热更新的流程状态，按流程先后排列
    public enum JG_STEP
    {
        None,
        BeginInit,
        GetWholePkgInfo,
        GetNorResLst,
        UpgradeNorPkg,
        DLFirstNorPkg,
        CheckPkgResMd5,
        GetOrderResLst,
        CheckLocalWithNorPkgInfoVer,
        CleanUpdateResCache,
        CheckLocalVerWithUpdatePkgInfoVer,
        GetUpdateResLst,
        CheckUpdateFinish,
        /// <summary>
        /// InitFail, NeeUpdateRes and DoNotUpdateRes are the three steps that the example and the
        /// tests wait on to know that init has ended.
        /// </summary>
        InitFail,
        InitSuccess,
        NeeUpdateRes,
        DoNotUpdateRes,
        StartBgDL,
        PauseBgDownload,
        BgDownloadFinish,
        // IsInUpdate 取 BeginUpdateResBegin 到 ResUpdateSuccess 之间的状态
        BeginUpdateResBegin,
        BeginUpdateLocalResLst,
        UpdateLocalResLstSuccess,
        ResUpdateSuccess,
    }

    public enum DL_FILE_STATUS
    {
        READY,
        IN_DL,
        CHECK_SUCCESS,
        CHECK_FAILD,
        DL_FAILD,
        EXISTS,
    }
}
