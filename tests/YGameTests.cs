using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JGGame;
using LitJson;
using Xunit;
using static JGGame.JG_STEP;

public sealed class YGameTests : IDisposable
{
    static readonly (string, string)[] Resources = { ("a.txt", "resource a"), ("b.txt", "resource b"), ("c.txt", "resource c") };
    /// <summary>
    /// Compared with Resources, a.txt is unchanged, b.txt has new text, d.txt is added and c.txt is
    /// absent.
    /// </summary>
    static readonly (string, string)[] Update = { ("a.txt", "resource a"), ("b.txt", "resource b, v3"), ("d.txt", "resource d, new") };

    readonly Cdn mCdn = new Cdn();
    /// <summary>
    /// Locked because the step callback may fire off the test thread.
    /// </summary>
    readonly List<JG_STEP> mSteps = new List<JG_STEP>();
    /// <summary>
    /// Incremented with Interlocked for the same reason; tests take a snapshot of it to tell
    /// whether any progress was reported.
    /// </summary>
    int mProgressCalls;

    public YGameTests()
    {
        mCdn.Write("pkg", "1.0.0.2", Resources);
        mCdn.Write("update", "1.0.0.2", Resources);
    }

    public void Dispose() => mCdn.Dispose();

    string Res(string fn) => Path.Combine(mCdn.Save, "res", fn);
    string Upd(string fn) => Path.Combine(mCdn.Save, "update", fn);

    /// <summary>
    /// The package name picks the whole-package JSON, so passing a name that was never written
    /// gives an unreachable package.
    /// </summary>
    YGame Init(string pkg = "pkg")
    {
        var game = new YGame();
        game.RegStepChangeEvent(step => { lock (mSteps) mSteps.Add(step); }, true);
        game.RegProgressChangeEvent(progress => Interlocked.Increment(ref mProgressCalls), true);
        game.Init(mCdn.Url + "/update.json", mCdn.Save + "/update", mCdn.Url + "/" + pkg + ".json", mCdn.Save + "/res");
        return game;
    }

    static async Task Until(Func<bool> done, YGame drive = null)
    {
        // done is checked before each delay, so a condition that already holds returns at once;
        // after 20 s the assert fails the test.
        for (var time = Stopwatch.StartNew(); !done(); await Task.Delay(5))
        {
            Assert.True(time.Elapsed < TimeSpan.FromSeconds(20), "timed out");
            drive?.Update();
        }
    }

    static Task Ready(YGame game) => Until(() => game.GetStep() is NeeUpdateRes or DoNotUpdateRes or InitFail);

    async Task<YGame> Inited(JG_STEP expected = DoNotUpdateRes, string pkg = "pkg")
    {
        var game = Init(pkg);
        await Ready(game);
        Assert.Equal(expected, game.GetStep());
        return game;
    }

    /// <summary>
    /// Update is driven until the callback sets answer; a null answer means no reply yet, and false
    /// fails the test.
    /// </summary>
    async Task DownloadOne(YGame game, string fn)
    {
        bool? answer = null;
        game.RuntimeDL(fn, ok => answer = ok);
        await Until(() => answer != null, game);
        Assert.True(answer);
    }

    [Fact]
    public async Task Init_OnFreshFolders_FindsTheChangedResources()
    {
        mCdn.Write("update", "1.0.0.3", Update);
        var game = await Inited(NeeUpdateRes);

        Assert.Equal(new[] { BeginInit, GetWholePkgInfo, DLFirstNorPkg, GetNorResLst, CheckPkgResMd5, GetOrderResLst,
            CheckLocalWithNorPkgInfoVer, CleanUpdateResCache, CheckLocalVerWithUpdatePkgInfoVer, GetUpdateResLst, GetNorResLst,
            CheckUpdateFinish, InitSuccess, NeeUpdateRes }, mSteps);
        // Only b and d count, since a.txt is unchanged: 14 + 15 = 29 bytes.
        Assert.Equal("resource b, v3".Length + "resource d, new".Length, game.NeedUpdateAllSize);
        Assert.Equal("1.0.0.3", game.CurrentResVersion);
    }

    [Fact]
    public async Task HotUpdate_MergesTheNewFilesIntoTheUpdateFolder()
    {
        mCdn.Write("update", "1.0.0.3", Update);
        var game = await Inited(NeeUpdateRes);

        game.StartUpdateResDL();
        await Until(() => game.GetStep() == ResUpdateSuccess, game);

        Assert.Equal("resource b, v3", File.ReadAllText(Upd("b.txt")));
        Assert.Equal("resource d, new", File.ReadAllText(Upd("d.txt")));
        // a.txt did not change, so it is absent from the update folder yet stays in the merged
        // list checked below.
        Assert.False(File.Exists(Upd("a.txt")));
        Assert.Equal("1.0.0.3", File.ReadAllText(Path.Combine(mCdn.Save, "PkgVersionInfo.txt")));
        var list = JsonMapper.ToObject<BaseFileInfo[]>(File.ReadAllText(Path.Combine(mCdn.Save, "PkgUpdateInfo.txt"))).ToDictionary(f => f.fn, f => f.md);
        Assert.Equal(Cdn.Md5("resource b, v3"), list["b.txt"]);
        Assert.Equal(Cdn.Md5("resource d, new"), list["d.txt"]);
        Assert.Equal(Cdn.Md5("resource a"), list["a.txt"]);
        Assert.Equal(1f, game.GetUpResProgress());
        Assert.Equal(game.NeedUpdateAllSize, game.downLoadedSize);
    }

    [Fact]
    public async Task BgDownload_ByStartTask_LeavesEveryResourceInTheResourceFolder()
    {
        var game = await Inited();

        // No game is passed to Until here, so the downloads must run without any Update calls from
        // the test.
        game.StartTask();
        game.StartBgDL();
        // StartTask's thread reports the finish, then saves the package info and deletes lastDLVersion.txt last
        string lastVersion = Path.Combine(mCdn.Save, "lastDLVersion.txt");
        await Until(() => game.IsFinish && !File.Exists(lastVersion));

        foreach (var (fn, text) in Resources)
            Assert.Equal(text, File.ReadAllText(Res(fn)));
        Assert.True(File.Exists(Path.Combine(mCdn.Save, "bgPkgInfo.txt")));
        // The saved list holds all three resources of the package.
        Assert.Equal(3, JsonMapper.ToObject<DLResInfo[]>(File.ReadAllText(Path.Combine(mCdn.Save, "bgDLResInfo.txt"))).Length);
    }

    [Fact]
    public async Task Pause_StartsNoDownloadUntilStartedAgain()
    {
        var game = await Inited();
        int progressCalls = mProgressCalls;

        game.StartBgDL();
        game.PauseDowload();
        for (int i = 0; i < 20; i++, await Task.Delay(5))
            game.Update();
        await Task.Delay(100);

        Assert.Equal(PauseBgDownload, game.GetStep());
        Assert.Equal(progressCalls, mProgressCalls);
        // Res("") is the resource folder itself, and GetFiles throws if it does not exist.
        Assert.Empty(Directory.GetFiles(Res("")));

        game.StartBgDL();
        await Until(() => game.IsFinish, game);
    }

    [Fact]
    public async Task RuntimeDL_AnswersOnceOnDisk_AndFalseForANameNotInThePackage()
    {
        var game = await Inited();

        await DownloadOne(game, "b.txt");
        Assert.Equal("resource b", File.ReadAllText(Res("b.txt")));
        Assert.False(File.Exists(Res("a.txt")));

        var answers = new List<bool>();
        game.RuntimeDL("b.txt", answers.Add);
        game.RuntimeDL("missing.txt", answers.Add);
        // Both answers are expected without any Update call: b.txt is already on disk and
        // missing.txt is not in the package.
        Assert.Equal(new[] { true, false }, answers);
    }

    [Fact]
    public async Task Resume_KeepsTheDownloadedFilesAndQueuesTheRest()
    {
        // A first game fetches a.txt, and a second game on the same folders should count it, so
        // progress is 1 of 3.
        await DownloadOne(await Inited(), "a.txt");

        var game = await Inited();
        Assert.Equal(1 / 3f, game.GetProgress());

        game.StartBgDL();
        await Until(() => game.IsFinish, game);
        Assert.Equal("resource c", File.ReadAllText(Res("c.txt")));
    }

    [Fact]
    public async Task Upgrade_DownloadsTheChangedResourceAlone()
    {
        var first = await Inited();
        first.StartBgDL();
        await Until(() => first.IsFinish, first);

        // Only b.txt changes; c.txt moves from offset 20 to 24 but keeps its MD5, so 2 of 3 count
        // as done.
        mCdn.Write("pkg", "1.0.0.3", ("a.txt", "resource a"), ("b.txt", "resource b, v3"), ("c.txt", "resource c"));
        var game = await Inited();
        Assert.Contains(UpgradeNorPkg, mSteps);
        Assert.Equal(2 / 3f, game.GetProgress());

        game.StartBgDL();
        await Until(() => game.IsFinish, game);
        Assert.Equal("resource b, v3", File.ReadAllText(Res("b.txt")));
    }

    [Fact]
    public async Task ReInit_ClearsTheResourceFolderAndInitsAgain()
    {
        var game = await Inited();
        await DownloadOne(game, "a.txt");

        game.ReInit();
        // The resource folder is expected to be cleared before ReInit returns, ahead of any wait.
        Assert.False(File.Exists(Res("a.txt")));
        await Ready(game);

        Assert.Equal(DoNotUpdateRes, game.GetStep());
        Assert.Equal(0f, game.GetProgress());
    }

    [Fact]
    public async Task ReInit_AfterAFinishedDownload_DownloadsEveryResourceAgain()
    {
        var game = await Inited();
        game.StartBgDL();
        await Until(() => game.IsFinish, game);

        game.ReInit();
        await Ready(game);
        Assert.Equal(0f, game.GetProgress());

        game.StartBgDL();
        await Until(() => game.IsFinish, game);
        foreach (var (fn, text) in Resources)
            Assert.Equal(text, File.ReadAllText(Res(fn)));
    }

    [Fact]
    public async Task Init_WithAnUnreachablePackage_Fails()
    {
        await Inited(InitFail, "missing");
    }

    [Fact]
    public async Task BgDownload_WritesNoResourceWhoseMd5DiffersAndFetchesItAgain()
    {
        var game = await Inited();
        string pkg = Path.Combine(mCdn.Served, "pkg.bin");
        byte[] good = File.ReadAllBytes(pkg), bad = (byte[])good.Clone();
        // a.txt starts at offset 0, so flipping one bit of the first byte makes its MD5 differ.
        bad[0] ^= 1;
        File.WriteAllBytes(pkg, bad);
        int progressCalls = mProgressCalls;

        game.StartBgDL();
        // After two more progress reports a.txt must still be absent; putting back the good bytes
        // lets a later attempt succeed.
        await Until(() => mProgressCalls >= progressCalls + 2, game);
        Assert.False(File.Exists(Res("a.txt")));

        File.WriteAllBytes(pkg, good);
        await Until(() => game.IsFinish, game);
        Assert.Equal("resource a", File.ReadAllText(Res("a.txt")));
    }

    [Theory]
    [InlineData("../evil.txt")]
    [InlineData("/evil.txt")]
    public async Task Init_RefusesAResourceNameOutsideTheSaveFolder(string fn)
    {
        // Both names would point outside the res folder, so init should fail and leave nothing at
        // Save/evil.txt.
        mCdn.Write("pkg", "1.0.0.2", (fn, "evil"));
        await Inited(InitFail);
        Assert.False(File.Exists(Path.Combine(mCdn.Save, "evil.txt")));
    }

    // Only the fourth part of a version counts; one that does not parse is not newer
    [Theory]
    [InlineData("2.0.0.1")]
    [InlineData("1.0.0.x")]
    public async Task Init_TakesAnUpdateAsNewerByItsFourthPartAlone(string resVer)
    {
        mCdn.Write("update", resVer, Update);
        var game = await Inited(DoNotUpdateRes);
        Assert.Equal("1.0.0.2", game.CurrentResVersion);
    }
}
