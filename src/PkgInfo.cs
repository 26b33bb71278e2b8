/*
 * UpdatePkgInfo locates a package's resource list and holds its version. PkgInfo adds the download
 * order URL, the MD5 switch and both download counts.
 */
namespace JGGame
{
    // 更新包描述，资源列表位于包文件的 [offset, offset + size) 区间
    public class UpdatePkgInfo
    {
        public string pkgUrl;
        public long offset;
        public long size;
        public string resVer;
        public int resCnt;
    }

    // 整包描述
    public class PkgInfo : UpdatePkgInfo
    {
        public string dlOrderUrl;
        public bool useMd5;
        public int crazyTask;   // 有优先下载时的同时下载数
        public int slientTask;  // 静默下载的同时下载数
    }
}
