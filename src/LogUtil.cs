/*
 * Sends error, warning and exception logs to the matching UnityEngine Debug calls, one method for
 * each.
 */
using System;
using UnityEngine;

namespace JGGame
{
    public static class LogUtil
    {
        public static void Error(string msg)
        {
            Debug.LogError(msg);
        }

        public static void Warning(string msg)
        {
            Debug.LogWarning(msg);
        }

        public static void Exception(Exception ex)
        {
            Debug.LogException(ex);
        }
    }
}
