using LitJson;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace JGGame
{
    public sealed class YGame
    {
        public static YGame Inst { get; private set; } = new YGame();

        #region 静默下载
        const int TIME_SPAN = 60;

        string mPkgInfoUrl;
        string mPkgResSaveDir;

        ConcurrentDictionary<string, DLResInfo> mDict;

        ConcurrentQueue<DLResInfo> mDLQueue;
        ConcurrentQueue<DLResInfo> mDLFailQueue;

        ConcurrentQueue<DLResInfo> mPriorityQueue;

        ConcurrentDictionary<string, DLResInfo> mInDLDict;

        string _localBgDLPkgInfo = "bgPkgInfo.txt";
        string localBgDLPkgInfo
        {
            get
            {
                return mPkgResSaveDir + "/../" + _localBgDLPkgInfo;
            }
        }

        string _localDLResInfo = "bgDLResInfo.txt";
        string LocalBgDlResInfo
        {
            get
            {
                return mPkgResSaveDir + "/../" + _localDLResInfo;
            }
        }

        string _lastDLPkgResVersionFile = "lastDLVersion.txt";

        string LastDLPkgResVersionFile
        {
            get
            {
                return mPkgResSaveDir + "/../" + _lastDLPkgResVersionFile;
            }
        }

        JG_STEP mJGCurStep;
        public JG_STEP GetStep()
        {
            return mJGCurStep;
        }

        event Action<float> OnProgressChangeEvent;
        event Action<JG_STEP> OnJGStepChangeEvent;

        // 外层注册静默下载进度
        public void RegProgressChangeEvent(Action<float> act, bool isRegister)
        {
            if (isRegister)
                OnProgressChangeEvent += act;
            else
                OnProgressChangeEvent -= act;
        }

        // JG 进度状态
        public void RegStepChangeEvent(Action<JG_STEP> act, bool isRegister)
        {
            if (isRegister)
                OnJGStepChangeEvent += act;
            else
                OnJGStepChangeEvent -= act;
        }

        void SetJGStep(JG_STEP step)
        {
            mJGCurStep = step;
            if (OnJGStepChangeEvent != null)
                OnJGStepChangeEvent(step);
        }

        int nOfDL;

        PkgInfo mPkInfo;

        public string CurrentResVersion { get; private set; } = string.Empty;

        //初始化是否完成
        public bool IsInit { private set; get; }

        public bool IsFinish
        {
            get
            {
                return mJGCurStep == JG_STEP.BgDownloadFinish;
            }
        }

        public bool IsPause
        {
            get
            {
                return mJGCurStep == JG_STEP.PauseBgDownload;
            }
        }

        public bool IsInDL
        {
            get
            {
                return mJGCurStep == JG_STEP.StartBgDL;
            }
        }

        int maxDL
        {
            get
            {
                if (mPriorityQueue.Count > 0)
                    return mPkInfo.crazyTask;
                else return mPkInfo.slientTask;
            }
        }

        internal void ReInit()
        {
            if (Directory.Exists(mPkgResSaveDir))
                Directory.Delete(mPkgResSaveDir, true);
            if (File.Exists(localBgDLPkgInfo))
                File.Delete(localBgDLPkgInfo);

            IsInit = false;
            mJGCurStep = JG_STEP.None;

            BeginInit();
        }

        string GetAssetPath(string fileName)
        {
            CheckFileName(fileName);
#if UNITY_IOS
            return mPkgResSaveDir + "/" + fileName;
#else
            return mPkgResSaveDir + Path.DirectorySeparatorChar + fileName;
#endif
        }

        //资源名必须是保存目录下的相对路径
        static bool IsRelativeFileName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return true;
            if (Path.IsPathRooted(fileName)) return false;
            foreach (var part in fileName.Split('/', '\\'))
            {
                if (part == "..") return false;
            }
            return true;
        }

        static void CheckFileName(string fileName)
        {
            if (!IsRelativeFileName(fileName))
                throw new InvalidDataException("invalid resource file name: " + fileName);
        }

        public bool IsDLFinish()
        {
            if (!IsInit) return false;

            return GetProgress() - 1f >= 0;
        }

        public float GetProgress()
        {
            if (!IsInit) return 0;

            if (mDict.Count > 0)
                return ((mDict.Count - mDLQueue.Count - mDLFailQueue.Count - mInDLDict.Count - mPriorityQueue.Count - nOfDL) * 1f / mDict.Count);

            return 1;//无列表即为下载成功
        }

        void SyncProgress()
        {
            SyncProgress(GetProgress());
        }

        void SyncProgress(float progress)
        {
            if (OnProgressChangeEvent != null)
                OnProgressChangeEvent(progress);
        }

        //c#异步编程，直接从主线程调用

        async Task<PkgInfo> GetWholePkgInfo(string pkgUrl)
        {
            SetJGStep(JG_STEP.GetWholePkgInfo);
            PkgInfo pkInfo = null;
            int nCnt = 3;
            DateTime curTime = DateTime.Now;
            while (pkInfo == null)
            {
                nCnt -= 1;
                try
                {
                    using (HttpClient client = new HttpClient() { Timeout = TimeSpan.FromSeconds(TIME_SPAN) })
                    {
                        using (var response = await client.GetAsync(pkgUrl))
                        {
                            response.EnsureSuccessStatusCode();

                            string content = await response.Content.ReadAsStringAsync();

                            if (response.StatusCode == System.Net.HttpStatusCode.OK)
                            {
                                pkInfo = JsonMapper.ToObject<PkgInfo>(content);
                            }
                            else
                            {
                                LogUtil.Error(string.Format("{0}, {1}", response.StatusCode, pkgUrl));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Error(string.Format("GetNorPkgInfo UseTime:{0} {1}, {2}", (DateTime.Now - curTime).Seconds, pkgUrl, ex.Message));
                    if (nCnt < 0)
                        throw ex;
                }
            }
            return pkInfo;
        }

        async Task<DLResInfo[]> GetPkgResInfo(UpdatePkgInfo pkInfo)
        {
            DateTime curTime = DateTime.Now;

            SetJGStep(JG_STEP.GetNorResLst);
            DLResInfo[] resInfoLst = null;
            int nCnt = 3;
            while (resInfoLst == null)
            {
                nCnt -= 1;
                try
                {
                    using (HttpClient client = new HttpClient() { Timeout = TimeSpan.FromSeconds(TIME_SPAN) })
                    {
                        client.DefaultRequestHeaders.Range = new RangeHeaderValue(pkInfo.offset, pkInfo.offset + pkInfo.size - 1);

                        using (var response = await client.GetAsync(pkInfo.pkgUrl))
                        {
                            response.EnsureSuccessStatusCode();

                            byte[] buffer = await response.Content.ReadAsByteArrayAsync();

                            if (response.StatusCode == System.Net.HttpStatusCode.PartialContent || response.StatusCode == System.Net.HttpStatusCode.OK)
                            {
                                string buffString = Encoding.UTF8.GetString(buffer);

                                resInfoLst = JsonMapper.ToObject<DLResInfo[]>(buffString);
                            }
                            else
                            {
                                LogUtil.Error(string.Format("{0}, {1}", response.StatusCode, mPkInfo.pkgUrl));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Error(string.Format("GetPkgResInfo Usetime:{0} {1}, {2}", (DateTime.Now - curTime).Seconds, pkInfo.pkgUrl, ex.Message));
                    if (nCnt < 0)
                        throw ex;
                }
            }
            return resInfoLst;
        }

        async void DownOneRes(string fileName, Action<DLResInfo, bool> dlFinish)
        {
            DateTime curTime = DateTime.Now;

            DLResInfo info = mDict[fileName];

            try
            {
                mInDLDict.TryAdd(info.fn, info);

                info.Status = DL_FILE_STATUS.IN_DL;
                using (HttpClient httpClient = new HttpClient() { Timeout = TimeSpan.FromSeconds(TIME_SPAN) })
                {
                    info.CacheClient(httpClient);
                    long start = info.offset;
                    long end = info.offset + info.size - 1;
                    httpClient.DefaultRequestHeaders.Range = new RangeHeaderValue(start, end);

                    using (var response = await httpClient.GetAsync(mPkInfo.pkgUrl))
                    {
                        response.EnsureSuccessStatusCode();

                        Stream buffer = await response.Content.ReadAsStreamAsync();
                        info.result = response.StatusCode;
                        bool checkOk = false;
                        if (response.StatusCode == System.Net.HttpStatusCode.OK || response.StatusCode == System.Net.HttpStatusCode.PartialContent)
                        {
                            if (mPkInfo.useMd5)
                                checkOk = info.md == HashUtil.GetMD5Hash(buffer);
                            else
                                checkOk = true;
                        }

                        if (checkOk)
                        {
                            using (FileStream fs = File.Create(GetAssetPath(fileName)))
                            {
                                buffer.Position = fs.Position = 0;
                                buffer.CopyTo(fs);
                                buffer.Flush();
                            }
                        }
                        else
                        {
                            mDLFailQueue.Enqueue(info);
                        }
                        info.Status = checkOk ? DL_FILE_STATUS.CHECK_SUCCESS : DL_FILE_STATUS.CHECK_FAILD;
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Error(string.Format("DownOneRes UseTime:{0} {1} {2} {3} ", (DateTime.Now - curTime).Seconds, mPkInfo.pkgUrl, fileName, ex.ToString()));

                info.Status = DL_FILE_STATUS.DL_FAILD;
                mDLFailQueue.Enqueue(info);

                if (IsRelativeFileName(fileName))
                {
                    string path = GetAssetPath(fileName);
                    if (File.Exists(path))
                        File.Delete(path);
                }

                return;
            }
            finally
            {
                info.CacheClient(null);
                if (dlFinish != null)
                    dlFinish(info, info.IsDLSuccess());
            }
        }

        #region 下载后处理

        void OnDLFinish()
        {
            SetJGStep(JG_STEP.BgDownloadFinish);
            SaveBgDLPkgInfo();
        }

        void SaveBgDLPkgInfo()
        {
            try
            {
                string filePath = localBgDLPkgInfo;

                string json = JsonMapper.ToJson(mPkInfo);

                if (File.Exists(filePath)) File.Delete(filePath);
                File.WriteAllText(filePath, json);

                json = JsonMapper.ToJson(mDict.Values.ToArray());

                filePath = LocalBgDlResInfo;
                if (File.Exists(filePath)) File.Delete(filePath);
                File.WriteAllText(filePath, json);

                DelLastPkgDLVersion();

            }
            catch (Exception)
            {
                File.Delete(localBgDLPkgInfo);
                File.Delete(LocalBgDlResInfo);
            }
        }

        PkgInfo GetLocalBgDlPkgInfo()
        {
            PkgInfo info = null;
            if (File.Exists(localBgDLPkgInfo))
            {
                string json = File.ReadAllText(localBgDLPkgInfo);
                info = JsonMapper.ToObject<PkgInfo>(json);
            }

            return info;
        }

        string GetLastPkgDLVersion()
        {
            string ver = "1.0.0.0";
            if (File.Exists(LastDLPkgResVersionFile))
            {
                ver = File.ReadAllText(LastDLPkgResVersionFile).Split('\n')[0].Trim('\n').Trim('\r');
            }

            return ver;
        }

        void SetLastPkgDLVersion(string resVer)
        {
            if (File.Exists(LastDLPkgResVersionFile))
                File.Delete(LastDLPkgResVersionFile);

            File.WriteAllText(LastDLPkgResVersionFile, resVer);
        }

        void DelLastPkgDLVersion()
        {
            if (File.Exists(LastDLPkgResVersionFile))
                File.Delete(LastDLPkgResVersionFile);
        }

        DLResInfo[] GetLocalBgDLResLst()
        {
            DLResInfo[] array = null;

            if (File.Exists(LocalBgDlResInfo))
            {
                string json = File.ReadAllText(LocalBgDlResInfo);
                array = JsonMapper.ToObject<DLResInfo[]>(json);
            }

            return array;
        }

        Dictionary<string, DLResInfo> ParseArrayToDict(DLResInfo[] array)
        {
            Dictionary<string, DLResInfo> dict = new Dictionary<string, DLResInfo>();
            foreach (var v in array)
            {
                dict[v.fn] = v;
            }
            return dict;
        }

        #endregion

        //数据初始化
        public void Init(string upPkgInfoUrl, string updateResSaveDir, string pkgInfoUrl, string pkgResSaveDir)
        {
            mUpdatePkgInfoUrl = upPkgInfoUrl;
            mUpdateResSaveDir = updateResSaveDir;

            mPkgInfoUrl = pkgInfoUrl;
            mPkgResSaveDir = pkgResSaveDir;

            mUpdateResSaveDirTmp = mUpdateResSaveDir.TrimEnd('\\') + "_tmp";
            BeginInit();
        }

        async void BeginInit()
        {
            try
            {

                mPriorityQueue = new ConcurrentQueue<DLResInfo>();
                mDLFailQueue = new ConcurrentQueue<DLResInfo>();
                mDLQueue = new ConcurrentQueue<DLResInfo>();
                mInDLDict = new ConcurrentDictionary<string, DLResInfo>();

                mUpdateDLQueue = new ConcurrentQueue<DLResInfo>();// 需要下载的执行更新的资源

                mDict = new ConcurrentDictionary<string, DLResInfo>();
                SetJGStep(JG_STEP.BeginInit);

                HashUtil.CreateDirIfNotExist(mPkgResSaveDir);

                HashUtil.CreateDirIfNotExist(mUpdateResSaveDir);

                if (!IsInit)
                {
                    mPkInfo = await GetWholePkgInfo(mPkgInfoUrl);

                    DLResInfo[] resInfoLst = null;

                    // 已经开始下载，包内容更新升级覆盖检查
                    if (File.Exists(localBgDLPkgInfo))
                    {
                        var lPkInfo = GetLocalBgDlPkgInfo();//本地下载文件版本为新 -> 继续下载 下一步
                        if (IsNewResVersion(lPkInfo.resVer, mPkInfo.resVer))
                        {
                            SetJGStep(JG_STEP.UpgradeNorPkg);// 升级下载文件包
                            resInfoLst = await GetPkgResInfo(mPkInfo);
                            await Task.Run(() =>
                            {
                                try
                                {
                                    for (int i = 0; i < resInfoLst.Length; i++)
                                    {
                                        var res = resInfoLst[i];
                                        mDict[res.fn] = res;
                                        res.Status = DL_FILE_STATUS.READY;
                                    }

                                    SetJGStep(JG_STEP.CheckPkgResMd5);

                                    var array = GetLocalBgDLResLst();
                                    var dict = ParseArrayToDict(array);
                                    for (int i = 0; i < resInfoLst.Length; i++)
                                    {
                                        SyncProgress((i + 1) * 1f / (resInfoLst.Length + 1));
                                        var info = resInfoLst[i];

                                        if (dict.TryGetValue(info.fn, out DLResInfo localInfo))
                                        {
                                            string path = GetAssetPath(info.fn);

                                            if (File.Exists(path))
                                            {
                                                if (localInfo.md == info.md)
                                                {
                                                    info.Status = DL_FILE_STATUS.EXISTS;
                                                    continue;
                                                }

                                                File.Delete(path);
                                            }
                                        }

                                        mDLQueue.Enqueue(info);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    LogUtil.Exception(ex);
                                    throw ex;
                                }
                            });
                        }
                    }
                    else
                    {
                        SetJGStep(JG_STEP.DLFirstNorPkg);
                        resInfoLst = await GetPkgResInfo(mPkInfo);

                        SetJGStep(JG_STEP.CheckPkgResMd5);

                        var lastPkVer = GetLastPkgDLVersion();
                        bool IsSameVersion = lastPkVer == mPkInfo.resVer;

                        //向主工程响应进度；注意这个必须由工程侧来处理
                        await Task.Run(() =>
                        {
                            for (int i = 0; i < resInfoLst.Length; i++)
                            {
                                DLResInfo info = resInfoLst[i];

                                mDict[info.fn] = info;
                                info.Status = DL_FILE_STATUS.READY;

                                string path = GetAssetPath(info.fn);
                                if (File.Exists(path))
                                {
                                    if (IsSameVersion)//版本号一样 不再重新check md5
                                    {
                                        info.Status = DL_FILE_STATUS.EXISTS;
                                    }
                                    else if (HashUtil.GetMD5Hash(path) == info.md)
                                    {
                                        info.Status = DL_FILE_STATUS.EXISTS;
                                    }
                                    else
                                    {
                                        File.Delete(path);
                                    }
                                }

                                if (!IsSameVersion)
                                {
                                    SyncProgress((i + 1) * 1f / (resInfoLst.Length + 1));
                                }
                            }
                        });

                        SetJGStep(JG_STEP.GetOrderResLst);
                        using (HttpClient client = new HttpClient() { Timeout = TimeSpan.FromSeconds(TIME_SPAN) })
                        {
                            using (var response = await client.GetAsync(mPkInfo.dlOrderUrl))
                            {
                                response.EnsureSuccessStatusCode();

                                string content = await response.Content.ReadAsStringAsync();

                                await Task.Run(() =>
                                {
                                    string[] array = content.Replace("\r", "").Split('\n');

                                    //先按下载顺序列表入队，列表外的待下载资源随后入队
                                    HashSet<DLResInfo> hashSet = new HashSet<DLResInfo>(mDict.Values);
                                    foreach (var fn in array)
                                    {
                                        if (mDict.TryGetValue(fn, out DLResInfo info))
                                        {
                                            if (info.IsReady())
                                            {
                                                mDLQueue.Enqueue(info);
                                                hashSet.Remove(info);
                                            }
                                        }
                                    }

                                    foreach (var v in hashSet)
                                    {
                                        if (v.IsReady()) mDLQueue.Enqueue(v);
                                    }
                                });
                            }
                        }

                        if (mDLQueue.Count > 0)
                            SetLastPkgDLVersion(mPkInfo.resVer);
                    }

                    SetJGStep(JG_STEP.CheckLocalWithNorPkgInfoVer);
                    //本地资源更新流程
                    string localVersion = GetLocalResVer();

                    CurrentResVersion = localVersion;

                    if (IsNewResVersion(localVersion, mPkInfo.resVer))
                    {
                        SetJGStep(JG_STEP.CleanUpdateResCache);
                        HashUtil.DelAndCreateDir(mUpdateResSaveDir);

                        localVersion = mPkInfo.resVer;
                        if (resInfoLst == null)
                            resInfoLst = await GetPkgResInfo(mPkInfo);

                        SetLocalVersion(localVersion, resInfoLst);
                        //记录当前最新资源版本
                        CurrentResVersion = mPkInfo.resVer;
                    }

                    SetJGStep(JG_STEP.CheckLocalVerWithUpdatePkgInfoVer);
                    mUpdatePkgInfo = await GetUpdatePkgInfo(mUpdatePkgInfoUrl);
                    //判断是否有更新
                    bool NeedUpdate = IsNewResVersion(localVersion, mUpdatePkgInfo.resVer);
                    if (NeedUpdate)
                    {
                        CurrentResVersion = mUpdatePkgInfo.resVer;
                        NeedUpdateAllSize = 0;
                        HashUtil.DelAndCreateDir(mUpdateResSaveDirTmp);
                        SetJGStep(JG_STEP.GetUpdateResLst);
                        DLResInfo[] updatePkgResLst = await GetPkgResInfo(mUpdatePkgInfo);//需要更新的资源

                        //如果存在一样的资源则需要md5校验

                        await Task.Run(() =>
                        {
                            Dictionary<string, BaseFileInfo> dict = GetLocalResLst();
                            if (updatePkgResLst != null && updatePkgResLst.Length > 0)
                            {
                                for (int i = 0; i < updatePkgResLst.Length; i++)
                                {
                                    DLResInfo updateInfo = updatePkgResLst[i];
                                    if (dict.TryGetValue(updateInfo.fn, out BaseFileInfo info))
                                    {
                                        if (info.md == updateInfo.md)
                                            continue;
                                    }

                                    if (NeedUpdate)
                                    {
                                        mUpdateDLQueue.Enqueue(updateInfo);
                                        updateInfo.Status = DL_FILE_STATUS.READY;
                                        NeedUpdateAllSize += updateInfo.size;
                                    }
                                }
                            }
                        });
                    }
                    SetJGStep(JG_STEP.CheckUpdateFinish);
                }
            }
            catch (Exception ex)
            {
                SetJGStep(JG_STEP.InitFail);
                LogUtil.Exception(ex);
                return;
            }

            IsInit = true;
            SetJGStep(JG_STEP.InitSuccess);

            if (mUpdateDLQueue.Count > 0)
                SetJGStep(JG_STEP.NeeUpdateRes);
            else
                SetJGStep(JG_STEP.DoNotUpdateRes);
        }

        /// <summary>
        /// 开始静默下载
        /// </summary>
        public void StartBgDL()
        {
            SetJGStep(JG_STEP.StartBgDL);
        }

        public void PauseDowload()
        {
            SetJGStep(JG_STEP.PauseBgDownload);
        }

        //在线程中循环调用 Update，直到静默下载结束
        internal void StartTask()
        {

            Task.Run(() =>
            {
                while (!IsFinish)
                {
                    Update();
                }
            });
        }

        //调度热更新下载与静默下载，由 StartTask 的线程循环调用，也可由外部定时调用
        public void Update()
        {
            if (!IsInit) return;
            if (IsFinish) return;//Task.Run与C#任务不是一个线程环境下 会直接跳过，为了能让Task线程结束添加一个True的Finish保险

            if (IsInUpdate)
            {
                while ((mUpdateDLQueue.Count > 0 || mDLFailQueue.Count > 0) && nOfDL < 1)
                {
                    AutoDLUpdateRes();
                }


                if (IsUpDLFinish() && mJGCurStep == JG_STEP.BeginUpdateResBegin)
                {
                    UpdateLocalResLst();
                }
            }
            else
            {
                if (nOfDL < maxDL && mPriorityQueue.Count > 0)
                {
                    while (mPriorityQueue.Count > 0 && nOfDL < maxDL)
                    {
                        AutoDLPriorityRes();
                    }
                }
                else if (!IsPause && IsInDL && mInDLDict.Count < maxDL)
                {
                    if (IsInDL && nOfDL < maxDL && mDLQueue.Count > 0)
                    {
                        AutoDLNormalRes();
                    }
                    else if (IsInDL && IsDLFinish())
                    {
                        OnDLFinish();
                    }
                }
            }
        }

        void AutoDLPriorityRes()
        {
            if (mPriorityQueue.Count > 0 && mPriorityQueue.TryDequeue(out DLResInfo info) && info.IsReady())
            {
                Interlocked.Increment(ref nOfDL);

                DownOneRes(info.fn, OnDLResFinish);
            }
        }

        void AutoDLNormalRes()
        {
            if (mDLQueue.TryDequeue(out DLResInfo info) && info.IsReady())
            {
                Interlocked.Increment(ref nOfDL);

                DownOneRes(info.fn, OnDLResFinish);
            }
        }

        void OnDLResFinish(DLResInfo info, bool IsSuccess)
        {
            mInDLDict.TryRemove(info.fn, out DLResInfo removeInfo);

            if (IsSuccess)
            {
                //这里抛出下载结束事件
                info.RaiseEvent();
            }

            while (mDLFailQueue.Count > 0)
            {
                if (mDLFailQueue.TryDequeue(out DLResInfo failInfo))
                {
                    if (failInfo.result == System.Net.HttpStatusCode.NotFound)
                    {
                        LogUtil.Warning("dl missing " + failInfo.fn);
#if UNITY_EDITOR
                        break;//debug
#endif
                    }
                    else
                    {
                        failInfo.Status = DL_FILE_STATUS.READY;
                        mPriorityQueue.Enqueue(failInfo);//错误的重新堆入到优先级栈，只要还在进入AutoDL循环，只要优先级栈有则优先下载
                    }
                }
            }

            SyncProgress();
            Interlocked.Decrement(ref nOfDL);
        }

        //动态文件申请下载
        public void RuntimeDL(string fileName, Action<bool> dlFinish)
        {
            if (mDict.TryGetValue(fileName, out DLResInfo info))
            {
                if (info.IsDLSuccess())
                {
                    if (dlFinish != null)
                        dlFinish(true);
                    return;
                }
                else
                {
                    info.onDLFinishHandler += dlFinish;
                    //如果没有在下载队列中，切换到优先级队列中，下载队列中时会有回调自动处理
                    if (info.IsReady() && !mInDLDict.ContainsKey(fileName))
                        mPriorityQueue.Enqueue(info);
                }
            }
            else
            {
                LogUtil.Warning(fileName + ",not in pkg，" + mPkInfo.pkgUrl);
                if (dlFinish != null)
                    dlFinish(false);
            }
        }

        #endregion

        #region 更新更新相关，本机资源更新流程+静默下载+动态申请

        //更新变量开启：
        string mUpdatePkgInfoUrl;
        string mUpdateResSaveDir;
        string mUpdateResSaveDirTmp;

        ConcurrentQueue<DLResInfo> mUpdateDLQueue;// 需要下载的执行更新的资源

        UpdatePkgInfo mUpdatePkgInfo;

        event Action<float, long, long> OnUpdateProgressEvent;

        public long NeedUpdateAllSize { get; private set; }

        public long downLoadedSize { get; private set; }

        string _localVerFile = "PkgVersionInfo.txt";
        string _localResLstFile = "PkgUpdateInfo.txt";
        public string localVerFile
        {
            get
            {
                return mUpdateResSaveDir + "/../" + _localVerFile;
            }
        }
        public string localReslstFile
        {
            get
            {
                return mUpdateResSaveDir + "/../" + _localResLstFile;
            }
        }

        // 外部调用注册更新进度
        public void RegProgressChangeEvent(Action<float, long, long> act, bool isRegister)
        {
            if (isRegister)
                OnUpdateProgressEvent += act;
            else
                OnUpdateProgressEvent -= act;
        }

        //获取本机资源版本
        string GetLocalResVer()
        {
            string ver = "1.0.0.0";

            //本机存在数据
            if (File.Exists(localVerFile))
            {
                ver = File.ReadAllText(localVerFile).Split('\n')[0].Trim('\n').Trim('\r');
            }

            return ver;
        }

        // 保存对应更新包的本地版本文件
        void SetLocalVersion(string resVer, BaseFileInfo[] ResInfo)
        {
            try
            {
                string filePath = localVerFile;
                if (File.Exists(filePath)) File.Delete(filePath);
                File.WriteAllText(filePath, resVer);
                filePath = localReslstFile;
                if (File.Exists(filePath)) File.Delete(filePath);
                File.WriteAllText(filePath, JsonMapper.ToJson(ResInfo));
            }
            catch (Exception ex)
            {

                Directory.Delete(mUpdateResSaveDir, true);
                LogUtil.Exception(ex);
            }
        }

        //资源列表本地化，这个意义是静默下载的结果可能和本地热更新的资源存在重复提取，更新结束，本地的资源和更新资源目录的资源进行合并，产生新的本地资源列表
        Dictionary<string, BaseFileInfo> GetLocalResLst()
        {
            string json = File.ReadAllText(localReslstFile);
            var resArray = JsonMapper.ToObject<BaseFileInfo[]>(json);

            Dictionary<string, BaseFileInfo> dict = new Dictionary<string, BaseFileInfo>();
            foreach (var v in resArray)
            {
                dict[v.fn] = v;
            }

            return dict;
        }

        //拿取更新包信息
        async Task<UpdatePkgInfo> GetUpdatePkgInfo(string pkgUrl)
        {
            DateTime curTime = DateTime.Now;

            UpdatePkgInfo pkInfo = null;
            int nCnt = 3;
            while (pkInfo == null)
            {
                nCnt -= 1;
                try
                {
                    using (HttpClient client = new HttpClient() { Timeout = TimeSpan.FromSeconds(TIME_SPAN) })
                    {
                        using (var response = await client.GetAsync(pkgUrl))
                        {
                            response.EnsureSuccessStatusCode();

                            string content = await response.Content.ReadAsStringAsync();

                            if (response.StatusCode == System.Net.HttpStatusCode.OK)
                            {
                                pkInfo = JsonMapper.ToObject<PkgInfo>(content);
                            }
                            else
                            {
                                LogUtil.Error(string.Format("{0}, {1}", response.StatusCode, pkgUrl));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Error(string.Format("GetUpdatePkgInfo UseTime:{0} {1}, {2}", (DateTime.Now - curTime).Seconds, pkgUrl, ex.Message));
                    if (nCnt < 0)
                        throw ex;
                }
            }

            return pkInfo;
        }

        //获取热更新资源加载路径
        string GetUpdateResSaveDir(string fileName)
        {
#if UNITY_IOS
            return mUpdateResSaveDir + "/" + fileName;
#else
            return mUpdateResSaveDir + Path.DirectorySeparatorChar + fileName;
#endif
        }

        //获取热更新资源的临时下载路径
        string GetUpdateResTmpPath(string fileName)
        {
            CheckFileName(fileName);
#if UNITY_IOS
            return mUpdateResSaveDirTmp + "/" + fileName;
#else
            return mUpdateResSaveDirTmp + Path.DirectorySeparatorChar + fileName;
#endif
        }

        public bool IsInUpdate
        {
            get
            {
                return mJGCurStep >= JG_STEP.BeginUpdateResBegin && mJGCurStep <= JG_STEP.ResUpdateSuccess;
            }
        }

        public void StartUpdateResDL()
        {
            SetJGStep(JG_STEP.BeginUpdateResBegin);
        }

        public bool IsUpDLFinish()
        {
            if (!IsInit) return false;

            return GetUpResProgress() - 1f >= 0;
        }

        public float GetUpResProgress()
        {
            if (!IsInit) return 0;

            return ((mUpdatePkgInfo.resCnt - mUpdateDLQueue.Count - nOfDL) * 1f / mUpdatePkgInfo.resCnt);
        }

        void SyncUpResProgress()
        {
            if (OnUpdateProgressEvent != null)
                OnUpdateProgressEvent(GetUpResProgress(), downLoadedSize, NeedUpdateAllSize);
        }

        void AutoDLUpdateRes()
        {
            if (mUpdateDLQueue.TryDequeue(out DLResInfo info) && info.IsReady())
            {
                Interlocked.Increment(ref nOfDL);

                DownUpdateRes(info, OnUpDLResFinish);
            }
        }

        void OnUpDLResFinish(DLResInfo info, bool IsSuccess)
        {
            while (mDLFailQueue.Count > 0)
            {
                if (mDLFailQueue.TryDequeue(out DLResInfo failInfo))
                {
                    if (failInfo.result == System.Net.HttpStatusCode.NotFound)
                    {
                        LogUtil.Warning("Update res Not Found: " + failInfo.fn);
#if UNITY_EDITOR
                        break;//debug
#endif
                    }
                    else
                    {
                        failInfo.Status = DL_FILE_STATUS.READY;
                        mUpdateDLQueue.Enqueue(failInfo);//错误的重新堆入到更新下载队列，等待重新下载
                    }
                }
            }

            SyncUpResProgress();
            Interlocked.Decrement(ref nOfDL);
        }

        async void DownUpdateRes(DLResInfo info, Action<DLResInfo, bool> dlFinish)
        {
            DateTime curTime = DateTime.Now;

            try
            {
                info.Status = DL_FILE_STATUS.IN_DL;
                using (HttpClient httpClient = new HttpClient() { Timeout = TimeSpan.FromSeconds(TIME_SPAN) })
                {
                    info.CacheClient(httpClient);
                    long start = info.offset;
                    long end = info.offset + info.size - 1;
                    httpClient.DefaultRequestHeaders.Range = new RangeHeaderValue(start, end);

                    using (var response = await httpClient.GetAsync(mUpdatePkgInfo.pkgUrl))
                    {
                        response.EnsureSuccessStatusCode();

                        Stream buffer = await response.Content.ReadAsStreamAsync();
                        info.result = response.StatusCode;
                        bool checkOk = false;
                        if (response.StatusCode == System.Net.HttpStatusCode.OK || response.StatusCode == System.Net.HttpStatusCode.PartialContent)
                        {
                            if (mPkInfo.useMd5)
                                checkOk = info.md == HashUtil.GetMD5Hash(buffer);
                            else
                                checkOk = true;
                        }

                        if (checkOk)
                        {
                            using (FileStream fs = File.Create(GetUpdateResTmpPath(info.fn))) // 这个路径的加载与静默下载不一样，是专属热更新的资源
                            {
                                buffer.Position = fs.Position = 0;
                                buffer.CopyTo(fs);
                                buffer.Flush();
                            }
                            downLoadedSize += info.size;
                        }
                        else
                        {
                            mDLFailQueue.Enqueue(info);
                        }
                        info.Status = checkOk ? DL_FILE_STATUS.CHECK_SUCCESS : DL_FILE_STATUS.CHECK_FAILD;
                        return;
                    }

                }
            }
            catch (Exception ex)
            {
                LogUtil.Error(string.Format("DownUpdateRes UseTime:{0} {1} {2} {3}", (DateTime.Now - curTime).Seconds, mPkInfo.pkgUrl, info.fn, ex.ToString()));

                info.Status = DL_FILE_STATUS.DL_FAILD;
                mDLFailQueue.Enqueue(info);

                if (IsRelativeFileName(info.fn))
                {
                    string path = GetUpdateResTmpPath(info.fn);
                    if (File.Exists(path)) File.Delete(path);
                }

                return;
            }
            finally
            {
                info.CacheClient(null);
                if (dlFinish != null)
                    dlFinish(info, info.IsDLSuccess());
            }
        }

        bool IsNewResVersion(string oldVersion, string newVersion)
        {
            return VersionCheck(oldVersion, newVersion, 3);
        }

        bool VersionCheck(string oldVersion, string newVersion, int nIdx)
        {
            bool ret = false;
            string[] oldParts = oldVersion.Split('.');
            string[] newParts = newVersion.Split('.');
            try
            {
                if (nIdx < oldParts.Length && nIdx < newParts.Length)
                {
                    if (int.Parse(newParts[nIdx]) > int.Parse(oldParts[nIdx]))
                    {
                        ret = true;
                    }
                }
            }
            catch (Exception)
            {
                LogUtil.Error(string.Format("oldVer:{0}, newVer:{1}, idx:{2}", oldVersion, newVersion, nIdx));
            }
            return ret;
        }

        /// <summary>
        /// 主要用于静默下载初始话文件被更新内容有相同资源覆盖，将近期更新资源的文件合并进本机更新资源列表
        /// </summary>
        void UpdateLocalResLst()
        {
            SetJGStep(JG_STEP.BeginUpdateLocalResLst);
            Dictionary<string, BaseFileInfo> localResLst = GetLocalResLst();

            string[] files = Directory.GetFiles(mUpdateResSaveDirTmp, "*", SearchOption.AllDirectories);

            File.Delete(localVerFile);

            File.Delete(localReslstFile);

            foreach (string file in files)
            {
                BaseFileInfo updateInfo = new BaseFileInfo(file);
                string newFilePath = GetUpdateResSaveDir(updateInfo.fn);
                if (File.Exists(newFilePath)) File.Delete(newFilePath);
                File.Move(file, newFilePath);
                localResLst[updateInfo.fn] = updateInfo;
            }

            SetLocalVersion(mUpdatePkgInfo.resVer, localResLst.Values.ToArray());
            SetJGStep(JG_STEP.UpdateLocalResLstSuccess);
            OnUpdateResSuccess();
        }

        void OnUpdateResSuccess()
        {
            SetJGStep(JG_STEP.ResUpdateSuccess);
        }

        #endregion
    }
}
