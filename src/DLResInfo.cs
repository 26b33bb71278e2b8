/*
 * Describes files by name and MD5, and resources that lie inside a package file. BaseFileInfo
 * built from a path hashes the file's whole content. DLResInfo adds the resource's byte range, its
 * download status, an HTTP result, a cached HttpClient and a finish event, which RaiseEvent fires
 * with true when anyone has subscribed.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;

namespace JGGame
{
    public class BaseFileInfo
    {
        public string fn;
        public string md;

        public BaseFileInfo()
        {
        }

        public BaseFileInfo(string filePath)
        {
            fn = Path.GetFileName(filePath);
            md = HashUtil.GetMD5Hash(filePath);
        }
    }

    // 包内单个资源，资源位于包文件的 [offset, offset + size) 区间
    public class DLResInfo : BaseFileInfo
    {
        public long offset;
        public long size;
        public DL_FILE_STATUS Status { get; set; }
        public HttpStatusCode result;

        public event Action<bool> onDLFinishHandler;

        HttpClient mClient;

        public void CacheClient(HttpClient client)
        {
            mClient = client;
        }

        public bool IsReady()
        {
            return Status == DL_FILE_STATUS.READY;
        }

        public bool IsDLSuccess()
        {
            // A resource already on disk counts as downloaded, the same as one whose check passed.
            return Status == DL_FILE_STATUS.CHECK_SUCCESS || Status == DL_FILE_STATUS.EXISTS;
        }

        public void RaiseEvent()
        {
            if (onDLFinishHandler != null)
                onDLFinishHandler(true);
        }
    }
}
